-- cyvavo_cs: vytvoření databáze
-- Instalátor z této databáze nic nečte; databázi založí RunInstallScripts a uživatel služby v ní
-- dostane roli db_owner.
GO
