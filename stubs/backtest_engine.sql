-- STAND-IN for the backtest engine, a separate program that is not part of this repository and is
-- not rebuilt here. It computes no backtest: for each waiting job in the queue it writes a
-- finished run of that strategy and marks the job done.
-- Run: mariadb lanbebex_local < stubs/backtest_engine.sql

START TRANSACTION;

INSERT INTO tbl_bbt_strategyruns (strategy_id, started_at, finished_at, status, progress_percent, params_json)
SELECT strategy_id, NOW(), NOW(), 'finished', 100, JSON_OBJECT('job_id', id, 'user_id', user_id, 'priority', priority)
FROM tbl_bbt_strategyrun_queue
WHERE status = 'waiting'
ORDER BY priority DESC, id
FOR UPDATE;

UPDATE tbl_bbt_strategyrun_queue SET status = 'done' WHERE status = 'waiting';

COMMIT;
