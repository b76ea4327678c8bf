-- The dyno database's configuration tables, as DBConfig reads and writes them.
CREATE TABLE sys_dyno_models (DynoType TEXT, BedType TEXT, DynoCode TEXT, BedCount INTEGER, Description TEXT, SortOrder INTEGER);
CREATE TABLE sys_bed_models (BedType TEXT, DynoCode TEXT, DynoModel TEXT, BedCode TEXT PRIMARY KEY, Description TEXT, SortOrder INTEGER);
CREATE TABLE sys_field_defs (Field TEXT PRIMARY KEY, Description TEXT, SortOrder INTEGER);
CREATE TABLE sys_bed_data (BedCode TEXT, Field TEXT, Value DOUBLE);
CREATE TABLE sys_bed_config (BedNumber INTEGER, Field TEXT, Value DOUBLE);
CREATE TABLE sys_field_xref (Field TEXT, BedNumber INTEGER, TableName TEXT, FieldName TEXT, SelectString TEXT);
