-- Stand-in schema for the framework tables the stubs read and write (idempotent).
CREATE TABLE IF NOT EXISTS ProcesosModulos (num_doc serial PRIMARY KEY, ModuleName text, Name text, Code text, Description text);
CREATE TABLE IF NOT EXISTS EmailTemplates (Name text PRIMARY KEY, DisplayName text, EmailSender text, Subject text, Body text, SendViaConsoftWebService boolean);
CREATE TABLE IF NOT EXISTS Senders (Code text PRIMARY KEY, Email text, Description text);
CREATE TABLE IF NOT EXISTS Notificaciones (NotificationCode text PRIMARY KEY, ProcessCode text, Description text, SendingMethod int, Sender text, EmailTemplateName text, GroupFieldDetails text, TableFieldsdetails text);
CREATE TABLE IF NOT EXISTS DestinatariosNotificacion (NotificationCode text, ReceiverCode text, ReceiverName text, ReceiverType int);
CREATE TABLE IF NOT EXISTS Groups (ID serial PRIMARY KEY, Clave text, Descripcion text, Nivel int, DiaInicio int, DiaFin int, HoraInicial int, MinutoInicial int, HoraFinal int, MinutoFinal int,
    Lunes boolean, Martes boolean, Miercoles boolean, Jueves boolean, Viernes boolean, Sabado boolean, Domingo boolean);
CREATE TABLE IF NOT EXISTS Companias (Rfc text, RazonSocial text);
CREATE TABLE IF NOT EXISTS Solicitudes (ID serial PRIMARY KEY, FechaInicial timestamp, FechaFinal timestamp, RFCEmisor text, RFCReceptor text);
