-- Tables of CFDI.Draberex.Core: SAT metadata, stored XML, process logs and scraping control.
-- Run on every setup, so each statement may run again.
CREATE TABLE IF NOT EXISTS Metadata (
    Uuid varchar(36) PRIMARY KEY,
    RfcEmisor varchar(13) NOT NULL,
    NombreEmisor varchar(300),
    RfcReceptor varchar(13) NOT NULL,
    NombreReceptor varchar(300),
    RfcPac varchar(13),
    FechaEmision timestamp NOT NULL,
    FechaCertificacionSat timestamp,
    Monto numeric(18, 2),
    EfectoComprobante varchar(1),
    Estatus int NOT NULL,
    FechaCancelacion timestamp
);

CREATE TABLE IF NOT EXISTS Comprobantes (
    Uuid varchar(36) PRIMARY KEY,
    Xml text NOT NULL,
    DownloadMethod int NOT NULL,
    DownloadDate timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS ProcessLogs (
    Id serial PRIMARY KEY,
    ProcessGuid varchar(36) NOT NULL,
    Date timestamp NOT NULL,
    DescriptionStep text,
    Success boolean NOT NULL,
    ErrorMessage text,
    AdditionalData text,
    LogType int NOT NULL,
    LogLevel int NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_ProcessLogs_ProcessGuid ON ProcessLogs (ProcessGuid);

CREATE TABLE IF NOT EXISTS ScrapingControl (
    Id serial PRIMARY KEY,
    ProjectId int NOT NULL,
    DownloadMethod int NOT NULL,
    Date timestamp NOT NULL
);
