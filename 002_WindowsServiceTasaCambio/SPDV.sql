-- The objects of the shop's SPDV database that the service uses.
CREATE TABLE [dbo].[PARAMETROS] (
    [IDPARAMETROS] int NOT NULL PRIMARY KEY,
    [IDEmpresa] nvarchar(50) NULL,
    [Codigo] nvarchar(50) NULL
);
GO

CREATE TABLE [dbo].[TASA_CAMBIO] (
    [Id] bigint IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    [Fecha] datetime NOT NULL,
    [Valor] decimal(18, 2) NOT NULL
);
GO

-- Stores the new rate as a TASA_CAMBIO row dated now.
CREATE PROCEDURE [dbo].[ActualizarInventarioConTasa] @Valor decimal(18, 2)
AS
    INSERT INTO [dbo].[TASA_CAMBIO] ([Fecha], [Valor]) VALUES (GETDATE(), @Valor);
GO
