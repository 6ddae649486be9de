-- The tables of one label's database toolkitN; load it into that database.
-- A label with VPN also has a table vpncreds (only its existence is read).
CREATE TABLE IF NOT EXISTS softkeys (
    id INT AUTO_INCREMENT PRIMARY KEY,
    `key` VARCHAR(64),
    enabled TINYINT(1) NOT NULL DEFAULT 1,
    mac VARCHAR(64),
    activated_at DATETIME,
    expiration DATETIME,
    will_last_for INT,
    maxuses INT NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS multipleactivationkeys (
    id INT AUTO_INCREMENT PRIMARY KEY,
    `key` VARCHAR(64),
    enabled TINYINT(1) NOT NULL DEFAULT 1,
    mac VARCHAR(64),
    activated_at DATETIME,
    expiration DATETIME,
    will_last_for INT
);
