using System;

namespace PelviTec {
    /// <summary>
    /// Immutable record defining an option selection rule within the domain-specific language
    /// (DSL) for PelviTec backtesting framework. This record captures all parameters
    /// needed to select and outline a specific option contract, including underlying symbol,
    /// underlying data source, option type, expiration access, strike level, quote field,
    /// and data granularity. Designed for record-based structural equality to support
    /// stable hashing, replay safety, and optimization in long-running test sessions.
    /// </summary>
    public sealed record BBT_DslOptionRule(
        /// <summary>
        /// The underlying asset symbol for the option contract, such as &quot;SPXW&quot; for
        /// the S&amp;P 500 index options.
        /// </summary>
        string Symbol,

        /// <summary>
        /// Specifies the underlying data source for the option, such as &quot;SPX&quot; for
        /// S&amp;P 500 cash index data.
        /// </summary>
        string UnderlyingDataSource,

        /// <summary>
        /// The type of option contract, either CALL or PUT, as defined by BBT_DslOptionType,
        /// to specify the condition for strategy testing without hardcoding right in the option
        /// identifier itself.
        /// </summary>
        BBT_DslOptionType OptionType,

        /// <summary>
        /// The expiration selection mode, such as a fixed date or minimum and maximum days to
        /// expiration, to control access to specific expiration dates without including expiry
        /// in the core ID.
        /// </summary>
        BBT_DslOptionExpirySelection ExpirySelection,

        /// <summary>
        /// Defines the strike selection for the option, either an explicit strike price or the
        /// strike nearest to a reference price.
        /// </summary>
        BBT_DslOptionStrikeSelection StrikeSelection,

        /// <summary>
        /// Selects the specific quote field for simulated execution, such as bid, ask, mid, or
        /// last.
        /// </summary>
        BBT_DslOptionQuoteField QuoteField,

        /// <summary>
        /// Specifies the data granularity for option contexts uniformly with the underlying.
        /// </summary>
        DataGranularity Granularity
    );

    /// <summary>
    /// Abstract base class for expiration selection modes in the BBT_DslOptionRule record.
    /// This hierarchy allows different strategies for specifying expiration dates, such as
    /// a fixed date or a range of days to expiration (DTE), without embedding expiry in the
    /// core option identifier to avoid expansion and maintainability issues.
    /// </summary>
    public abstract record BBT_DslOptionExpirySelection;

    /// <summary>
    /// Concrete expiration selection where the expiration date is fixed to a specific day,
    /// ensuring deterministic selection for backtesting periods without the need to compute
    /// from min/max DTE ranges.
    /// </summary>
    public sealed record BBT_DslOptionExpiryFixed(
        /// <summary>
        /// The fixed expiration date for the option.
        /// </summary>
        DateOnly ExpiryDate
    ) : BBT_DslOptionExpirySelection;

    /// <summary>
    /// Concrete expiration selection where the expiration date is determined by a range
    /// of days to expiration (DTE), allowing flexible selection within a window.
    /// </summary>
    public sealed record BBT_DslOptionExpiryDteRange(
        /// <summary>
        /// The minimum number of days to expiration for the option, to set the
        /// earliest possible expiration without a single fixed date.
        /// </summary>
        int MinDteDays,

        /// <summary>
        /// The maximum number of days to expiration for the option, to define
        /// the upper bound of the expiration window.
        /// </summary>
        int MaxDteDays
    ) : BBT_DslOptionExpirySelection;

    /// <summary>
    /// Abstract base class for the strike selection in the BBT_DslOptionRule record. This
    /// hierarchy allows different methods for determining the option's strike level, ensuring
    /// the exercise boundary can be stated without dynamic recomputation during option
    /// construction or backtesting.
    /// </summary>
    public abstract record BBT_DslOptionStrikeSelection;

    /// <summary>
    /// Concrete strike selection where a fixed absolute strike price is specified,
    /// guaranteeing certainty for the option contract without relying on the underlying
    /// price at selection time.
    /// </summary>
    public sealed record BBT_DslOptionStrikeFixed(
        /// <summary>
        /// The fixed strike price as an absolute value.
        /// </summary>
        decimal StrikePrice
    ) : BBT_DslOptionStrikeSelection;

    /// <summary>
    /// Concrete strike selection that selects the strike based on its proximity to a
    /// reference price, such as the underlying's price at a specific time, without
    /// requiring full recomputation of a moneyness or delta engine.
    /// </summary>
    public sealed record BBT_DslOptionStrikeNearest(
        /// <summary>
        /// The reference price for selecting the nearest strike, such as the underlying
        /// price or a provided value, to determine the exercise boundary from available
        /// discrete strikes.
        /// </summary>
        decimal ReferencePrice
    ) : BBT_DslOptionStrikeSelection;
}
