CREATE SCHEMA dbo;
SET search_path = dbo, public;

CREATE TABLE w_formatos (
    C_FORMATO varchar(20) PRIMARY KEY,
    CODIGO varchar(50) NOT NULL DEFAULT '',
    CONTENIDO text NOT NULL DEFAULT ''
);

CREATE SEQUENCE seq_archivo;

CREATE TABLE W_ARCHIVO (
    C_ARCHIVO varchar(20) PRIMARY KEY,
    NOMBRE_ARCHIVO text NOT NULL DEFAULT '',
    TAMANIO integer,
    FEC_INI_CARGA timestamp,
    FEC_FIN_CARGA timestamp,
    OBSERVACIONES text NOT NULL DEFAULT '',
    C_FORMATO varchar(20),
    IND_TEMPORAL varchar(1) NOT NULL DEFAULT '',
    SITE_REF text NOT NULL DEFAULT '',
    ARCHIVO bytea,
    PATH_LOCAL text NOT NULL DEFAULT '',
    URL_BLOB text NOT NULL DEFAULT ''
);

CREATE TABLE W_ARCHIVO_DOWNLOAD (
    C_DOWNLOAD varchar(50) NOT NULL,
    C_ARCHIVO varchar(20) NOT NULL
);

CREATE TABLE W_ARCHIVO_MASIVO (
    C_ARCHIVO varchar(20),
    NOMBRE_ARCHIVO text,
    ARCHIVO bytea,
    OBSERVACIONES text
);

CREATE TABLE MASIVO_DETALLE (
    C_MASIVO varchar(20) NOT NULL,
    NOMBRE_COLUMNA text NOT NULL DEFAULT '',
    IND_ESTADO varchar(1) NOT NULL DEFAULT '',
    NOM_SCRIPT text NOT NULL DEFAULT '',
    PARAMETROS text NOT NULL DEFAULT ''
);

CREATE TABLE MASIVO_PROCESO (
    C_EMPRESA varchar(20) NOT NULL,
    C_MASIVO_PROCESO varchar(20) NOT NULL,
    C_MASIVO varchar(20) NOT NULL,
    IND_ESTADO varchar(1) NOT NULL DEFAULT '',
    FEC_INI_PROCESO timestamp,
    PRIMARY KEY (C_EMPRESA, C_MASIVO_PROCESO)
);

CREATE FUNCTION gbl_generar_correlativo_servicio_archivos() RETURNS TABLE (CodigoArchivo varchar) AS $$
    SELECT ('ARC' || lpad(nextval('dbo.seq_archivo')::text, 10, '0'))::varchar;
$$ LANGUAGE sql;

CREATE FUNCTION gbl_registrar_archivos_masivos() RETURNS void AS $$
    INSERT INTO dbo.W_ARCHIVO (C_ARCHIVO, NOMBRE_ARCHIVO, TAMANIO, FEC_INI_CARGA, FEC_FIN_CARGA, OBSERVACIONES, ARCHIVO)
    SELECT dbo.gbl_generar_correlativo_servicio_archivos(), NOMBRE_ARCHIVO, length(ARCHIVO), now(), now(), coalesce(OBSERVACIONES, ''), ARCHIVO
    FROM dbo.W_ARCHIVO_MASIVO;
$$ LANGUAGE sql;

CREATE FUNCTION gbl_obtener_estructura_masivo(masivo varchar) RETURNS SETOF dbo.MASIVO_DETALLE AS $$
    SELECT d.* FROM dbo.MASIVO_DETALLE d
    JOIN dbo.MASIVO_PROCESO p ON p.C_MASIVO = d.C_MASIVO
    WHERE p.C_MASIVO_PROCESO = masivo;
$$ LANGUAGE sql;
