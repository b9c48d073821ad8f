-- Game servers the detector looks for on this machine (read by DataService).
CREATE TABLE IF NOT EXISTS game_server (
  game_slug         VARCHAR(100) NOT NULL,
  game_title        VARCHAR(200) NOT NULL,
  port              INT UNSIGNED NOT NULL,
  type              VARCHAR(3)   NOT NULL,  -- tcp or udp
  monitor           BOOLEAN      NOT NULL DEFAULT 1,
  last_detection_at DATETIME     NULL
);
