-- The program's tables, in the database of the EFDbContext connection string.
CREATE TABLE IF NOT EXISTS RegistroHistorial (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Clave VARCHAR(50),
  TipoDocumento VARCHAR(30),
  NumeroConsecutivo VARCHAR(20),
  EstatusFactura VARCHAR(30),
  CorreoElectronicoEnviado BOOL NOT NULL DEFAULT 0,
  CorreoElectronico TEXT,
  CorreoElectronicoCustomer TEXT,
  NombreEmpresaEmisor TEXT,
  NombreEmpresaReceptor TEXT,
  Total DECIMAL(18,2) NOT NULL DEFAULT 0,
  InvoiceQbs TEXT,
  FacturaXml LONGTEXT,
  RespuestaXml LONGTEXT,
  ArchivosAdjuntos TEXT,
  OtrasSenas TEXT,
  Terminos TEXT,
  Memo TEXT,
  MedioPago TEXT,
  PlazoCredito TEXT
);

CREATE TABLE IF NOT EXISTS Configuracion (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  CarpetaFactura TEXT,
  NameEmail TEXT,
  UrlToken TEXT,
  UrlRecepcion TEXT,
  ClientId TEXT
);

CREATE TABLE IF NOT EXISTS EmpresaCR (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Nombre TEXT,
  Identificacion TEXT,
  CorreoElectronico TEXT,
  OtrasSenas TEXT,
  UsuarioHacienda TEXT,
  ClaveHacienda TEXT
);

CREATE TABLE IF NOT EXISTS Imagen (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Sistema BOOL NOT NULL DEFAULT 0,
  Datos LONGBLOB
);
