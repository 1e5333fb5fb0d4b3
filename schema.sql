-- Tables and columns that ClassManejadorBD reads and writes (database db_handlerfacaf).
CREATE TABLE IF NOT EXISTS miderio_farmacia (
  cod_farma INT NOT NULL PRIMARY KEY,
  nom_farma VARCHAR(100) NOT NULL,
  cuit VARCHAR(11) NOT NULL,
  cod_pami VARCHAR(20) NOT NULL,
  cod_soap INT NOT NULL DEFAULT 0
);

-- One PAMI web key per pharmacy: the unique key is what REPLACE overwrites.
CREATE TABLE IF NOT EXISTS miderio_farmacia_claves (
  cod_farma INT NOT NULL,
  cuit VARCHAR(11) NOT NULL,
  cod_pami VARCHAR(20) NOT NULL,
  clave_pami_miderio VARCHAR(100) NOT NULL,
  handler VARCHAR(50),
  UNIQUE KEY farmacia (cod_farma, cuit, cod_pami)
);

-- Validators: validator 444 holds one row per art code (id_art).
CREATE TABLE IF NOT EXISTS miderio_validadores (
  id_validador INT NOT NULL,
  id_art INT NOT NULL DEFAULT 0,
  tipo_xml VARCHAR(10) NULL,
  descr VARCHAR(100) NOT NULL,
  descr_codigo VARCHAR(100),
  url_soap VARCHAR(255),
  url_test VARCHAR(255),
  PRIMARY KEY (id_validador, id_art)
);

-- Agreements of each pharmacy; id_codigo is the code sent as Prestador/Codigo.
CREATE TABLE IF NOT EXISTS miderio_farmacia_validador (
  id_farmacia INT NOT NULL,
  id_validador INT NOT NULL,
  id_codigo VARCHAR(20) NOT NULL,
  PRIMARY KEY (id_farmacia, id_validador)
);

CREATE TABLE IF NOT EXISTS install (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cuit VARCHAR(11) NOT NULL,
  cod_pami VARCHAR(20) NOT NULL,
  ip VARCHAR(45),
  fecha DATETIME,
  version VARCHAR(30),
  token VARCHAR(64)
);

CREATE TABLE IF NOT EXISTS cliente_log (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cuit VARCHAR(11) NOT NULL,
  cod_pami VARCHAR(20) NOT NULL,
  descr TEXT,
  fecha TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP
);
