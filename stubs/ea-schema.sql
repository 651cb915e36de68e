-- Stand-in for the repository database: only the tables and columns that BLAM's SQL reads and writes.
PRAGMA journal_mode=WAL;
CREATE TABLE t_object (Object_ID INTEGER PRIMARY KEY, Object_Type TEXT, Name TEXT, Stereotype TEXT, ea_guid TEXT, PDATA1 TEXT);
CREATE TABLE t_objectproperties (Object_ID INTEGER, Property TEXT, Value TEXT);
CREATE TABLE t_connector (Start_Object_ID INTEGER, End_Object_ID INTEGER);
CREATE TABLE t_package (Parent_ID INTEGER, ea_guid TEXT);
CREATE TABLE t_version (ElementID TEXT, ElementType TEXT, VersionDate TEXT);
CREATE TABLE t_snapshot (ElementID TEXT);
