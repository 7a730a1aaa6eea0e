-- The BBT database: the run queue that the backtest engine picks jobs from.

CREATE TABLE IF NOT EXISTS job_queue (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    user_id BIGINT NULL,
    strategy_id BIGINT NOT NULL,
    args_json LONGTEXT NULL,
    priority INT NOT NULL DEFAULT 0,
    status VARCHAR(16) NOT NULL DEFAULT 'queued',
    created_at DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);
