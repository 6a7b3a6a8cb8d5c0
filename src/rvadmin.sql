-- rvadmin: the database RVServerService reads and writes. Load as the MariaDB/MySQL root user:
--   mariadb < src/rvadmin.sql
-- Some tables are read by column position: keep the column order.
CREATE DATABASE IF NOT EXISTS rvadmin;
CREATE USER IF NOT EXISTS 'rvadmin'@'localhost' IDENTIFIED BY '<password>';
GRANT ALL PRIVILEGES ON rvadmin.* TO 'rvadmin'@'localhost';
USE rvadmin;

-- Column 2: 1 = active, 0 = paused; column 3: the text logged while paused.
CREATE TABLE IF NOT EXISTS sysparam (
  id INT PRIMARY KEY,
  naziv VARCHAR(50),
  aktivan TINYINT NOT NULL DEFAULT 1,
  poruka VARCHAR(255)
);

-- Read by row order, value in column 2 (minutes): row 0 late tolerance, row 4 entry offset,
-- row 5 exit offset; rows 1 to 3 are not read.
CREATE TABLE IF NOT EXISTS parametri (
  id INT PRIMARY KEY,
  naziv VARCHAR(50),
  vrednost INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS sektori (
  id INT AUTO_INCREMENT PRIMARY KEY,
  naziv VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS zaposleni (
  id INT PRIMARY KEY,
  brojkartice VARCHAR(50),
  ime VARCHAR(50),
  prezime VARCHAR(50),
  sektorid INT,
  aktivan TINYINT NOT NULL DEFAULT 1,
  prisutan TINYINT NOT NULL DEFAULT 0,
  slika VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS log (
  BrKartice VARCHAR(50),
  ime VARCHAR(50),
  prezime VARCHAR(50),
  sektor VARCHAR(100),
  BrKarticeINT VARCHAR(50),
  status VARCHAR(10),
  datum DATE,
  vreme TIME,
  BrCitaca VARCHAR(10),
  ui VARCHAR(10),
  IDRadnika INT,
  rb VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS obradjeni_dani (
  id INT AUTO_INCREMENT PRIMARY KEY,
  zaposleniid INT,
  datum DATE,
  vremeulaska DATETIME,
  vremeizlaska DATETIME,
  korigovanovu DATETIME,
  korigovanovi DATETIME,
  satiukupno DECIMAL(6,2),
  tipdana VARCHAR(10)
);

-- Shift start and end for weekdays, Saturday and Sunday; 00:00:00 means no shift that day.
CREATE TABLE IF NOT EXISTS radnovreme (
  id INT AUTO_INCREMENT PRIMARY KEY,
  pocetak TIME NOT NULL DEFAULT '00:00:00',
  kraj TIME NOT NULL DEFAULT '00:00:00',
  pocetaksub TIME NOT NULL DEFAULT '00:00:00',
  krajsub TIME NOT NULL DEFAULT '00:00:00',
  pocetakned TIME NOT NULL DEFAULT '00:00:00',
  krajned TIME NOT NULL DEFAULT '00:00:00'
);

CREATE TABLE IF NOT EXISTS rvsektori (
  sektorid INT NOT NULL,
  rvid INT NOT NULL
);

INSERT IGNORE INTO sysparam VALUES (1, 'aktivan', 1, 'Servis je pauziran');
INSERT IGNORE INTO parametri VALUES
  (1, 'tolerancijaKas', 5),
  (2, 'parametar2', 0),
  (3, 'parametar3', 0),
  (4, 'parametar4', 0),
  (5, 'offsetUlaz', 15),
  (6, 'offsetIzlaz', 30);
