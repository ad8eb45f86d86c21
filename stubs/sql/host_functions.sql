-- Stand-in for SQL Server's built-ins that the plug-in's T-SQL uses, on the PostgreSQL stand-in of the host's
-- database (ksubscribers). ADOGateway (stubs/Pridavex.Stubs/DataAccess) rewrites the rest of the T-SQL.
-- Run before host.sql; can be run again.
CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS hermes;
CREATE SCHEMA IF NOT EXISTS kasadmin;
CREATE SCHEMA IF NOT EXISTS tree;
CREATE SCHEMA IF NOT EXISTS AgentProcedures;
CREATE SCHEMA IF NOT EXISTS belnetia;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE SCHEMA IF NOT EXISTS information_schema_ci;
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql AS 'select localtimestamp';
CREATE OR REPLACE FUNCTION dbo.getutcdate() RETURNS timestamp LANGUAGE sql AS $$select timezone('utc', now())$$;
CREATE OR REPLACE FUNCTION dbo.newid() RETURNS uuid LANGUAGE sql AS 'select gen_random_uuid()';
-- ISNULL: the value's type wins, as in SQL Server; 0 for a datetime is 1900-01-01.
CREATE OR REPLACE FUNCTION dbo.isnull(v anycompatible, d anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'select coalesce(v, d)';
CREATE OR REPLACE FUNCTION dbo.isnull(v timestamp, d int) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$select coalesce(v, timestamp '1900-01-01' + d * interval '1 day')$$;
CREATE OR REPLACE FUNCTION dbo.len(s text) RETURNS int LANGUAGE sql IMMUTABLE AS $$select length(rtrim(s))$$;
CREATE OR REPLACE FUNCTION dbo.datalength(s text) RETURNS int LANGUAGE sql IMMUTABLE AS $$select octet_length(s)$$;

-- DATEADD(part, n, date): the rewriter passes the part as a string.
CREATE OR REPLACE FUNCTION dbo.dateadd(part text, n numeric, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  select d + n * case lower(part)
    when 'year' then interval '1 year' when 'yy' then interval '1 year' when 'yyyy' then interval '1 year'
    when 'quarter' then interval '3 months' when 'qq' then interval '3 months' when 'q' then interval '3 months'
    when 'month' then interval '1 month' when 'mm' then interval '1 month' when 'm' then interval '1 month'
    when 'week' then interval '7 days' when 'wk' then interval '7 days' when 'ww' then interval '7 days'
    when 'hour' then interval '1 hour' when 'hh' then interval '1 hour'
    when 'minute' then interval '1 minute' when 'mi' then interval '1 minute' when 'n' then interval '1 minute'
    when 'second' then interval '1 second' when 'ss' then interval '1 second' when 's' then interval '1 second'
    when 'millisecond' then interval '1 millisecond' when 'ms' then interval '1 millisecond'
    else interval '1 day' end $$;
-- DATEADD(part, n, 0): SQL Server's day 0 is 1900-01-01.
CREATE OR REPLACE FUNCTION dbo.dateadd(part text, n numeric, d int) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  select dbo.dateadd(part, n, timestamp '1900-01-01' + d * interval '1 day') $$;

CREATE OR REPLACE FUNCTION dbo.datepart(part text, d timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
  select date_part(case lower(part)
    when 'yy' then 'year' when 'yyyy' then 'year' when 'qq' then 'quarter' when 'q' then 'quarter'
    when 'mm' then 'month' when 'm' then 'month' when 'dd' then 'day' when 'd' then 'day'
    when 'dy' then 'doy' when 'y' then 'doy' when 'dayofyear' then 'doy' when 'wk' then 'week' when 'ww' then 'week'
    when 'dw' then 'dow' when 'weekday' then 'dow' when 'hh' then 'hour' when 'mi' then 'minute' when 'n' then 'minute'
    when 'ss' then 'second' when 's' then 'second' else lower(part) end, d)::int
    + case when lower(part) in ('dw', 'weekday') then 1 else 0 end $$;

-- DATEDIFF(part, a, b): boundaries crossed, as SQL Server counts them.
CREATE OR REPLACE FUNCTION dbo.datediff(part text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
  select case lower(part)
    when 'year' then extract(year from b) - extract(year from a) when 'yy' then extract(year from b) - extract(year from a)
    when 'yyyy' then extract(year from b) - extract(year from a)
    when 'month' then (extract(year from b) - extract(year from a)) * 12 + extract(month from b) - extract(month from a)
    when 'mm' then (extract(year from b) - extract(year from a)) * 12 + extract(month from b) - extract(month from a)
    when 'hour' then floor(extract(epoch from date_trunc('hour', b) - date_trunc('hour', a)) / 3600)
    when 'hh' then floor(extract(epoch from date_trunc('hour', b) - date_trunc('hour', a)) / 3600)
    when 'minute' then floor(extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60)
    when 'mi' then floor(extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60)
    when 'n' then floor(extract(epoch from date_trunc('minute', b) - date_trunc('minute', a)) / 60)
    when 'second' then floor(extract(epoch from date_trunc('second', b) - date_trunc('second', a)))
    when 'ss' then floor(extract(epoch from date_trunc('second', b) - date_trunc('second', a)))
    when 's' then floor(extract(epoch from date_trunc('second', b) - date_trunc('second', a)))
    else b::date - a::date end::int $$;

-- '+' on strings concatenates, as in T-SQL.
DO $$ BEGIN
  CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
-- A string compared with a number is converted to the number, as in T-SQL.
CREATE OR REPLACE FUNCTION dbo.citext_eq_numeric(a citext, b numeric) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'select a::text::numeric = b';
DO $$ BEGIN
  CREATE OPERATOR dbo.= (LEFTARG = citext, RIGHTARG = numeric, FUNCTION = dbo.citext_eq_numeric);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
-- LIKE on a number matches its text, as in T-SQL.
CREATE OR REPLACE FUNCTION dbo.int_like(a int, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'select a::text LIKE b';
DO $$ BEGIN
  CREATE OPERATOR dbo.~~ (LEFTARG = int, RIGHTARG = text, FUNCTION = dbo.int_like);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- Catalog views and functions the schema scripts test (names compare case-insensitively).
CREATE OR REPLACE VIEW dbo.sysobjects AS
  SELECT c.oid::int AS id, c.relname::citext AS name, CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END::citext AS xtype
  FROM pg_class c WHERE c.relkind IN ('r', 'v', 'p')
  UNION ALL
  SELECT p.oid::int, p.proname::citext, CASE p.prokind WHEN 'p' THEN 'P' ELSE 'FN' END::citext FROM pg_proc p;
CREATE OR REPLACE FUNCTION dbo.object_id(name text, type text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS $$
  select coalesce(case when type is null or upper(type) in ('U', 'V') then to_regclass(name)::oid end,
                  case when type is null or upper(type) in ('P', 'FN', 'IF', 'TF') then to_regproc(name)::oid end)::int $$;
CREATE OR REPLACE FUNCTION dbo.objectproperty(id int, property text) RETURNS int LANGUAGE sql STABLE AS $$
  select case lower(property)
    when 'isprocedure' then (exists (select 1 from pg_proc where oid = id::oid and prokind = 'p'))::int
    when 'isusertable' then (exists (select 1 from pg_class where oid = id::oid and relkind in ('r', 'p')))::int
    when 'isview' then (exists (select 1 from pg_class where oid = id::oid and relkind = 'v'))::int
    else 0 end $$;
CREATE OR REPLACE FUNCTION dbo.schema_id(name text) RETURNS int LANGUAGE sql STABLE AS $$
  select oid::int from pg_namespace where nspname = lower(name) $$;
CREATE OR REPLACE VIEW sys.schemas AS SELECT oid::int AS schema_id, nspname::citext AS name FROM pg_namespace;
CREATE OR REPLACE VIEW sys.tables AS
  SELECT oid::int AS object_id, relname::citext AS name, relnamespace::int AS schema_id FROM pg_class WHERE relkind IN ('r', 'p');
CREATE OR REPLACE VIEW sys.objects AS
  SELECT oid::int AS object_id, relname::citext AS name, relnamespace::int AS schema_id,
         CASE relkind WHEN 'v' THEN 'V' ELSE 'U' END::citext AS type FROM pg_class WHERE relkind IN ('r', 'v', 'p')
  UNION ALL
  SELECT oid::int, proname::citext, pronamespace::int, CASE prokind WHEN 'p' THEN 'P' ELSE 'FN' END::citext FROM pg_proc;
CREATE OR REPLACE VIEW sys.procedures AS SELECT object_id, name, schema_id FROM sys.objects WHERE type = 'P';
CREATE OR REPLACE VIEW sys.columns AS
  SELECT attrelid::int AS object_id, attname::citext AS name, attnum::int AS column_id FROM pg_attribute WHERE attnum > 0 AND NOT attisdropped;
CREATE OR REPLACE VIEW sys.indexes AS
  SELECT i.indexrelid::int AS index_id, c.relname::citext AS name, i.indrelid::int AS object_id FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid;
CREATE OR REPLACE VIEW information_schema_ci.tables AS
  SELECT table_schema::citext AS table_schema, table_name::citext AS table_name, table_type::citext AS table_type FROM information_schema.tables;
CREATE OR REPLACE VIEW information_schema_ci.columns AS
  SELECT table_schema::citext AS table_schema, table_name::citext AS table_name, column_name::citext AS column_name,
         data_type::citext AS data_type FROM information_schema.columns;
CREATE OR REPLACE VIEW information_schema_ci.views AS
  SELECT table_schema::citext AS table_schema, table_name::citext AS table_name FROM information_schema.views;
CREATE OR REPLACE VIEW information_schema_ci.routines AS
  SELECT routine_schema::citext AS routine_schema, routine_name::citext AS routine_name, routine_type::citext AS routine_type FROM information_schema.routines;
