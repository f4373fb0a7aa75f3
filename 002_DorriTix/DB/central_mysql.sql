-- central_mysql.sql: the DorriTix central MySQL database (ParametersClass.BDCentral).
-- Live code reads only the till list of each store (Wlistorders: NumeroDeCaja, NombreCaja).
--   mysql -u admin -p < central_mysql.sql
CREATE DATABASE IF NOT EXISTS bd_central CHARACTER SET utf8mb4;
USE bd_central;

CREATE TABLE IF NOT EXISTS Cajas (
    NumeroDeTienda INT NOT NULL,
    NumeroDeCaja VARCHAR(10) NOT NULL,
    NombreCaja VARCHAR(30) NOT NULL,
    PRIMARY KEY (NumeroDeTienda, NumeroDeCaja)
);

INSERT IGNORE INTO Cajas (NumeroDeTienda, NumeroDeCaja, NombreCaja) VALUES (1, '100', 'CAJA1');
