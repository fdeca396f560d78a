-- cyvavo_master: vytvoření databáze
-- Uživatelé aplikace; heslo je uloženo jako Base64 hash SHA-512 (Cryptography.EncodeToShaString).

CREATE TABLE [dbo].[Users] (
    [Login] NVARCHAR(128) NOT NULL PRIMARY KEY,
    [Password] NVARCHAR(128) NOT NULL
)
GO

-- Výchozí účet správce esti s heslem "esti"
INSERT INTO [dbo].[Users] ([Login], [Password])
VALUES (N'esti', N'odu1O5l19GPD5tnll0j4PRjD+gwBM+6IMkFTFMH5zhGW6kX8afL1e6EQSxA4wQwBOdO6YP+BMewaQyh80SArdQ==')
GO
