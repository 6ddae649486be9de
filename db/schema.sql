-- The tables that src/Adapter.cs reads, in their plainest form.
-- Each label N also has a database toolkitN made from db/label.sql.
CREATE DATABASE IF NOT EXISTS toolkit0;
CREATE TABLE IF NOT EXISTS toolkit0.labels (
    labelid INT PRIMARY KEY,
    label_name VARCHAR(255) NOT NULL,
    mainlabelid INT NOT NULL DEFAULT 0
);

CREATE DATABASE IF NOT EXISTS stats;
CREATE TABLE IF NOT EXISTS stats.keyshistory (
    id INT AUTO_INCREMENT PRIMARY KEY,
    labelid INT NOT NULL,
    `key` VARCHAR(64) NOT NULL,
    action INT NOT NULL,
    datechanged DATETIME NOT NULL
);
CREATE TABLE IF NOT EXISTS stats.labelusage (
    labelid INT NOT NULL,
    `key` VARCHAR(64) NOT NULL,
    lastusage DATETIME NOT NULL,
    PRIMARY KEY (labelid, `key`)
);
