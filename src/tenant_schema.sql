-- Tenant tables of LanbeBex, loaded into each tenant database by setup-db.sh. The key table
-- (tbl_bbt_mcp_entity_keys) is created by the service itself.

CREATE TABLE IF NOT EXISTS tbl_bbt_strategys (
    id BIGINT NOT NULL AUTO_INCREMENT,
    user_id BIGINT NOT NULL,
    name VARCHAR(255) NOT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME NULL,
    PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The spec's entities (indicators, triggers, leg_groups, legs) as sent, one row per key.
CREATE TABLE IF NOT EXISTS tbl_bbt_strategyspecs (
    id BIGINT NOT NULL AUTO_INCREMENT,
    strategy_id BIGINT NOT NULL,
    entity_type VARCHAR(32) NOT NULL,
    entity_key VARCHAR(128) NOT NULL,
    spec_json LONGTEXT NOT NULL,
    PRIMARY KEY (id),
    UNIQUE KEY uq_strategyspecs_key (strategy_id, entity_type, entity_key)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Written by the backtest engine; status is running, finished, ...
CREATE TABLE IF NOT EXISTS tbl_bbt_strategyruns (
    id BIGINT NOT NULL AUTO_INCREMENT,
    strategy_id BIGINT NOT NULL,
    started_at DATETIME NOT NULL,
    finished_at DATETIME NULL,
    status VARCHAR(32) NOT NULL,
    progress_percent DECIMAL(5,2) NULL,
    exit_mode VARCHAR(64) NULL,
    params_json LONGTEXT NULL,
    summary_json LONGTEXT NULL,
    PRIMARY KEY (id),
    KEY ix_strategyruns_strategy (strategy_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Jobs for the backtest engine: waiting until it takes them, then done.
CREATE TABLE IF NOT EXISTS tbl_bbt_strategyrun_queue (
    id BIGINT NOT NULL AUTO_INCREMENT,
    strategy_id BIGINT NOT NULL,
    user_id BIGINT NOT NULL,
    priority INT NOT NULL DEFAULT 0,
    status VARCHAR(16) NOT NULL DEFAULT 'waiting',
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
