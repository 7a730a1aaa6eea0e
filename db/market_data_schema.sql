-- Market data that the DSL engine reads (ms_of_day: milliseconds since midnight).

CREATE TABLE IF NOT EXISTS index_data (
    index_date DATE NOT NULL,
    ms_of_day INT NOT NULL,
    index_value DECIMAL(12,4) NULL,
    index_open DECIMAL(12,4) NULL,
    index_high DECIMAL(12,4) NULL,
    index_low DECIMAL(12,4) NULL,
    index_close DECIMAL(12,4) NULL,
    index_volume BIGINT NULL,
    index_count INT NULL,
    PRIMARY KEY (index_date, ms_of_day)
);

CREATE TABLE IF NOT EXISTS index_data_seconds LIKE index_data;

CREATE TABLE IF NOT EXISTS index_data_eod (
    index_date DATE NOT NULL PRIMARY KEY,
    index_open DECIMAL(12,4) NULL,
    index_close DECIMAL(12,4) NULL
);

CREATE TABLE IF NOT EXISTS minute_ema (
    ema_date DATE NOT NULL,
    ms_ema_time INT NOT NULL,
    ema_value_5 DECIMAL(12,4) NULL,
    ema_value_20 DECIMAL(12,4) NULL,
    ema_value_40 DECIMAL(12,4) NULL,
    PRIMARY KEY (ema_date, ms_ema_time)
);

CREATE TABLE IF NOT EXISTS minute_sma (
    sma_date DATE NOT NULL,
    ms_sma_time INT NOT NULL,
    sma_value_5 DECIMAL(12,4) NULL,
    sma_value_20 DECIMAL(12,4) NULL,
    sma_value_40 DECIMAL(12,4) NULL,
    PRIMARY KEY (sma_date, ms_sma_time)
);

CREATE TABLE IF NOT EXISTS minute_fluctuation (
    fluctuation_date DATE NOT NULL,
    ms_fluctuation_time INT NOT NULL,
    fluctuation_value_5 DECIMAL(12,4) NULL,
    fluctuation_value_20 DECIMAL(12,4) NULL,
    fluctuation_value_40 DECIMAL(12,4) NULL,
    fluctuation_value_day DECIMAL(12,4) NULL,
    PRIMARY KEY (fluctuation_date, ms_fluctuation_time)
);

CREATE TABLE IF NOT EXISTS events (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    `date` DATE NOT NULL,
    event_typ_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS options_contract (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    symbol VARCHAR(16) NOT NULL,
    option_type CHAR(1) NOT NULL,
    strike_price DECIMAL(12,4) NOT NULL,
    expiry_date DATE NOT NULL
);

-- granularity: 'M' minute rows, 'D' day rows.
CREATE TABLE IF NOT EXISTS options_quote (
    contract_id BIGINT NOT NULL,
    quote_date DATE NOT NULL,
    ms_of_day INT NOT NULL DEFAULT 0,
    granularity CHAR(1) NOT NULL DEFAULT 'M',
    bid_price DECIMAL(12,4) NULL,
    ask_price DECIMAL(12,4) NULL,
    open DECIMAL(12,4) NULL,
    high DECIMAL(12,4) NULL,
    low DECIMAL(12,4) NULL,
    close DECIMAL(12,4) NULL,
    volume INT NULL,
    delta DECIMAL(12,6) NULL,
    theta DECIMAL(12,6) NULL,
    vega DECIMAL(12,6) NULL,
    rho DECIMAL(12,6) NULL,
    implied_vol DECIMAL(12,6) NULL,
    PRIMARY KEY (contract_id, quote_date, ms_of_day, granularity)
);
