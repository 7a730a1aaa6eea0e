/*
 * Defines explicitly numbered int enums for time granularity and for Dsl option settings: call or
 * put, which quote field or greek to read, output type, and null handling.
 */
namespace PelviTec
{
    public enum DataGranularity : int
    {
        Minute = 0,
        Second = 1,
        /// <summary>
        /// The numbers do not follow duration order: Second is 1 and TenMinute is 2, so comparing
        /// values does not compare lengths.
        /// </summary>
        TenMinute = 2,
        Hour = 3,
        Day = 4,
    }
    
    public enum BBT_DslOptionType : int
    {
        Call = 0,
        Put = 1,
    }
    
    public enum BBT_DslOptionQuoteField : int
    {
        Bid = 0,
        Ask = 1,
        Mid = 2,
        Open = 3,
        High = 4,
        Low = 5,
        Close = 6,
        Volume = 7,
        Delta = 8,
        Theta = 9,
        Vega = 10,
        Rho = 11,
        ImpliedVolatility = 12,
    }
    
    public enum BBT_DslOutputType : int
    {
        Decimal = 0,
        Bool = 1,
        Int = 2,
    }
    
    public enum BBT_DslNullHandling : int
    {
        PropagateNulls = 0,
        TreatNullAsZero = 1,
    }
}
