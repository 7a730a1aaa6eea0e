namespace PelviTec {
    /// <summary>
    /// Abstract base class for option selection criteria in the domain-specific language (DSL)
    /// used for backtesting strategies. This class defines the common structure for choosing
    /// specific options in a trading backtest, serving as a foundation for derived selectors
    /// like by-contract ID or by-rule-based selection while ensuring immutability and
    /// record-based equality for robust strategy comparison and reproducibility.
    /// </summary>
    public abstract record BBT_DslOptionSelector;

    /// <summary>
    /// Concrete record type for selecting an option contract by its unique ID within the DSL
    /// framework. This specialization of BBT_DslOptionSelector enables precise targeting of
    /// specific option contracts in backtests, inheriting immutability and structural equality
    /// for optimization and replay safety.
    /// </summary>
    /// <param name="ContractId">
    /// The unique identifier of the option contract to select.
    /// </param>
    public sealed record BBT_DslOptionSelectorByContractId(long ContractId)
            : BBT_DslOptionSelector;

    /// <summary>
    /// Concrete record type for selecting an option contract using rule-based criteria within
    /// the DSL framework. This specialization of BBT_DslOptionSelector allows flexible,
    /// data-driven selection in backtests, such as filtering by strike price or expiration
    /// relative to the underlying, while ensuring immutability and structural equality for
    /// safe optimization and reproducible results.
    /// </summary>
    /// <param name="Rule">
    /// The BBT_DslOptionRule instance defining the selection criteria, such as the underlying,
    /// option type, expiry selection and strike selection.
    /// </param>
    public sealed record BBT_DslOptionSelectorByRule(BBT_DslOptionRule Rule)
            : BBT_DslOptionSelector;
}
