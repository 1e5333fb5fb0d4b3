-- Data for local runs: two pharmacies and their agreements, every URL at the validator
-- stand-in (stubs/Validador) on 127.0.0.1:8085. Loaded again on every start.
DELETE FROM miderio_farmacia;
DELETE FROM miderio_validadores;
DELETE FROM miderio_farmacia_validador;

INSERT INTO miderio_farmacia (cod_farma, nom_farma, cuit, cod_pami, cod_soap) VALUES
  (101, 'Farmacia Central', '30712345678', '12345', 11),
  (102, 'Farmacia Norte', '39999999990', '16681', 12);

-- 444 (ART) keys its agreements by id_art; 600 has no test URL; 800 is the Dispensa code (555800).
INSERT INTO miderio_validadores (id_validador, id_art, tipo_xml, descr, descr_codigo, url_soap, url_test) VALUES
  (100, 0, NULL, 'OSPRUEBA31', 'Obra social 3.1', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (200, 0, NULL, 'OSPRUEBA20', 'Obra social 2.0', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (300, 0, NULL, 'OSANTERIOR', 'Obra social formato anterior', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (444, 123, NULL, 'ARTNORTE', 'ART Norte', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (444, 124, NULL, 'ARTSUR', 'ART Sur', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (500807, 0, NULL, 'PAMI', 'MIDERIO-PAMI', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (600, 0, NULL, 'SINTEST', 'Obra social sin test', 'http://127.0.0.1:8085/validar', ''),
  (700, 0, NULL, 'OTRAOS', 'Obra social de otra farmacia', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test'),
  (800, 0, NULL, 'DISPENSA', 'Dispensa', 'http://127.0.0.1:8085/validar', 'http://127.0.0.1:8085/test');

INSERT INTO miderio_farmacia_validador (id_farmacia, id_validador, id_codigo) VALUES
  (101, 100, '9100'), (101, 200, '9200'), (101, 300, '9300'), (101, 444, '9444'),
  (101, 500807, '9807'), (101, 600, '9600'), (101, 800, '9800'),
  (102, 100, '8100'), (102, 700, '8700');
