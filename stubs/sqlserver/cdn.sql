-- Data of the SQL Server stand-in: the ERP's tables that the program reads, in the schema CDN.
CREATE TABLE CDN.Magazyny (Mag_MagId INTEGER PRIMARY KEY, Mag_Symbol TEXT, Mag_Nazwa TEXT);
INSERT INTO CDN.Magazyny VALUES
    (1, 'MAGAZYN', 'Magazyn główny'),
    (2, 'MSZ', 'Magazyn szkółki'),
    (3, 'MOB', 'Magazyn ''Pod Lasem''');

CREATE TABLE CDN.TwrKarty (Twr_TwrId INTEGER PRIMARY KEY, Twr_Kod TEXT, Twr_Nazwa TEXT, Twr_Cena REAL);
INSERT INTO CDN.TwrKarty VALUES
    (1, 'KORA_S80', 'Kora sosnowa 80 l', 24.5),
    (2, 'SPRZ_M', 'Sprzątanie - metry', 1.2),
    (3, 'OCHR_G', 'Ochrona - godziny', 30);
