-- User schema: strategies as apply_strategy_spec writes them, MCP key mappings, and the runs,
-- group runs, leg runs and trades that the backtest engine writes and the tools read.

CREATE TABLE IF NOT EXISTS strategy (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    option_symbol VARCHAR(32) NOT NULL,
    config_json LONGTEXT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS leg_group (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id BIGINT NOT NULL,
    name VARCHAR(255) NOT NULL,
    quantity INT NOT NULL DEFAULT 1,
    contracts_factor INT NOT NULL DEFAULT 1,
    min_dte_days INT NULL,
    max_dte_days INT NULL,
    stop_loss_pct DECIMAL(12,4) NULL,
    take_profit_pct DECIMAL(12,4) NULL,
    stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
    early_exit_ms INT NULL,
    itmp_exit_ms INT NULL,
    slippage DECIMAL(12,4) NULL,
    dsl_exit_json LONGTEXT NULL,
    FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS leg (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    group_id BIGINT NOT NULL,
    execution_type VARCHAR(16) NOT NULL,
    option_type VARCHAR(4) NOT NULL,
    criterion_name VARCHAR(128) NOT NULL,
    criterion_value1 DECIMAL(18,6) NOT NULL DEFAULT 0,
    criterion_value2 DECIMAL(18,6) NOT NULL DEFAULT 0,
    highest_in_range TINYINT(1) NOT NULL DEFAULT 1,
    depend_leg_id BIGINT NULL,
    stop_loss_pct DECIMAL(12,4) NULL,
    take_profit_pct DECIMAL(12,4) NULL,
    stop_loss_use_high TINYINT(1) NOT NULL DEFAULT 0,
    early_exit_ms INT NULL,
    itmp_exit_ms INT NULL,
    slippage DECIMAL(12,4) NULL,
    dsl_exit_json LONGTEXT NULL,
    FOREIGN KEY (group_id) REFERENCES leg_group(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS strategy_indicator (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id BIGINT NOT NULL,
    name VARCHAR(255) NOT NULL,
    type VARCHAR(64) NOT NULL,
    indicator_type VARCHAR(64) NULL,
    accuracy_ms INT NULL,
    config_json LONGTEXT NULL,
    FOREIGN KEY (strategy_id) REFERENCES strategy(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS strategy_indicator_trigger (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    indicator_id BIGINT NOT NULL,
    trigger_id VARCHAR(64) NOT NULL,
    trigger_name VARCHAR(255) NOT NULL,
    trigger_type VARCHAR(64) NOT NULL,
    trigger_json LONGTEXT NULL,
    FOREIGN KEY (indicator_id) REFERENCES strategy_indicator(id) ON DELETE CASCADE
);

-- strategy keys are stored with strategy_id 0.
CREATE TABLE IF NOT EXISTS mcp_entity_key (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    entity_type VARCHAR(32) NOT NULL,
    strategy_id BIGINT NOT NULL,
    entity_key VARCHAR(255) NOT NULL,
    entity_id BIGINT NOT NULL,
    UNIQUE KEY uq_mcp_entity_key (entity_type, strategy_id, entity_key)
);

CREATE TABLE IF NOT EXISTS strategy_run (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    strategy_id BIGINT NOT NULL,
    started_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    finished_at DATETIME NULL,
    status VARCHAR(32) NOT NULL DEFAULT 'preparing',
    progress_percent DECIMAL(6,2) NULL,
    exit_mode VARCHAR(16) NULL,
    params_json LONGTEXT NULL,
    summary_json LONGTEXT NULL
);

CREATE TABLE IF NOT EXISTS group_run (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    run_id BIGINT NOT NULL,
    leg_group_id BIGINT NOT NULL,
    quantity INT NULL,
    open_ts DATETIME NULL,
    close_ts DATETIME NULL,
    open_signed_mid DECIMAL(18,6) NULL,
    close_signed_mid DECIMAL(18,6) NULL,
    exit_price DECIMAL(18,6) NULL,
    fees DECIMAL(18,6) NULL,
    slippage DECIMAL(18,6) NULL,
    exit_reason VARCHAR(64) NULL
);

CREATE TABLE IF NOT EXISTS leg_run (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    group_run_id BIGINT NOT NULL,
    leg_id BIGINT NOT NULL,
    open_ts DATETIME NULL,
    close_ts DATETIME NULL,
    open_mid DECIMAL(18,6) NULL,
    close_mid DECIMAL(18,6) NULL,
    exit_price DECIMAL(18,6) NULL,
    fees DECIMAL(18,6) NULL,
    slippage DECIMAL(18,6) NULL,
    exit_reason VARCHAR(64) NULL,
    strike_value DECIMAL(18,6) NULL
);

CREATE TABLE IF NOT EXISTS portfolio (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    description TEXT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS portfolio_run_map (
    portfolio_id BIGINT NOT NULL,
    run_id BIGINT NOT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uq_portfolio_run (portfolio_id, run_id),
    FOREIGN KEY (portfolio_id) REFERENCES portfolio(id) ON DELETE CASCADE
);
