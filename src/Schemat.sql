-- Schemat bazy danych CallaNor (SQL Server): słownik adresów usług, import i lista banków.
CREATE TABLE dbo.ADRESY_WEBSERVICE_SLOWNIK
(
 KOD_ADRESU varchar(50)  NOT NULL PRIMARY KEY,
 URL        varchar(500) NOT NULL
);
GO
INSERT INTO dbo.ADRESY_WEBSERVICE_SLOWNIK (KOD_ADRESU, URL)
VALUES ('BANKI_LISTA', 'https://ewib.nbp.pl/plewibnra?dokNazwa=plewibnra.txt');
GO
CREATE TABLE dbo.BANKI_IMP
(
 NAZWA        nvarchar(100) NULL,
 NUMER_BANKU  varchar(8)    NULL,
 MIEJSCOWOSC  nvarchar(50)  NULL,
 ULICA_LOKAL  nvarchar(50)  NULL,
 KOD_POCZTOWY varchar(20)   NULL,
 TEL          varchar(50)   NULL,
 ADRES_WWW    varchar(50)   NULL,
 SWIFT        varchar(20)   NULL
);
GO
CREATE TABLE dbo.BANKI
(
 NAZWA        nvarchar(100) NULL,
 NUMER_BANKU  varchar(8)    NOT NULL PRIMARY KEY,
 MIEJSCOWOSC  nvarchar(50)  NULL,
 ULICA_LOKAL  nvarchar(50)  NULL,
 KOD_POCZTOWY varchar(20)   NULL,
 TEL          varchar(50)   NULL,
 ADRES_WWW    varchar(50)   NULL,
 SWIFT        varchar(20)   NULL
);
GO
-- Uaktualnia listę banków z tabeli importu: zmienia dane istniejących numerów, dodaje nowe.
CREATE PROCEDURE dbo.SynchronizujListeBankow
AS
UPDATE dbo.BANKI
SET NAZWA = i.NAZWA, MIEJSCOWOSC = i.MIEJSCOWOSC, ULICA_LOKAL = i.ULICA_LOKAL, KOD_POCZTOWY = i.KOD_POCZTOWY,
    TEL = i.TEL, ADRES_WWW = i.ADRES_WWW, SWIFT = i.SWIFT
FROM dbo.BANKI_IMP i
WHERE dbo.BANKI.NUMER_BANKU = i.NUMER_BANKU;

INSERT INTO dbo.BANKI (NAZWA, NUMER_BANKU, MIEJSCOWOSC, ULICA_LOKAL, KOD_POCZTOWY, TEL, ADRES_WWW, SWIFT)
SELECT i.NAZWA, i.NUMER_BANKU, i.MIEJSCOWOSC, i.ULICA_LOKAL, i.KOD_POCZTOWY, i.TEL, i.ADRES_WWW, i.SWIFT
FROM dbo.BANKI_IMP i
WHERE NOT EXISTS (SELECT 1 FROM dbo.BANKI b WHERE b.NUMER_BANKU = i.NUMER_BANKU);
GO
