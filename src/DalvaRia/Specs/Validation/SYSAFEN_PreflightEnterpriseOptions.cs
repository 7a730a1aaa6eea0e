/*
 * Holds one settable boolean option, false unless a caller sets it.
 */
namespace DalvaRia.Specs.Validation;

public sealed class SYSAFEN_PreflightEnterpriseOptions
{
    public bool AllowEveryMinuteScheduleWithoutThrottling { get; set; } = false;
}
