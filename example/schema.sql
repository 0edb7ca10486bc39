-- The example's database, loaded by start-example.sh into a fresh privobex_example database.
-- Functions follow the libraries' conventions: quoted names, parameters named "@Name", and
-- session_user_name last (PostgresDatabaseContext always sends it).

CREATE TABLE "Notes" (
    "Note_Id" serial PRIMARY KEY,
    "Note_Text" text NOT NULL,
    "Pinned_Indicator" text NOT NULL DEFAULT 'N' CHECK ("Pinned_Indicator" IN ('Y', 'N')),
    "Created_By" text
);
CREATE TABLE "Tags" (
    "Note_Id" int NOT NULL REFERENCES "Notes",
    "Tag_Name" text NOT NULL
);

-- What ApiKeySecuredHandler reads: the procedures exposed as API methods, the API keys (their
-- configuration is an ApiKey persisted as XML), and where it writes one entry per API request.
CREATE TABLE "StoredProcs" (
    "StoredProc_Name" text PRIMARY KEY,
    "Internal_Indicator" text NOT NULL DEFAULT 'N' CHECK ("Internal_Indicator" IN ('Y', 'N')),
    "ReturnType_Name" text,
    "DataTableNames_Csv" text,
    "OutputPropertyNames_Csv" text,
    "Description_Text" text,
    "Remarks_Text" text
);
CREATE TABLE "ApiKeys" (
    "ApiKey_Text" text PRIMARY KEY,
    "ApiKey_Configuration" text NOT NULL
);
CREATE TABLE "ApiAccessLog" (
    "LogEntry_Id" serial PRIMARY KEY,
    "ApiKey_Text" text NOT NULL,
    "Request_Date" timestamptz NOT NULL,
    "Request_Url" text,
    "Request_Method" text,
    "Request_IpAddress" text,
    "Response_Code" int NOT NULL,
    "Request_Bytes" bytea,
    "Response_Bytes" bytea
);

CREATE FUNCTION "AddNote"("@Note_Text" text, "@Pinned_Indicator" text, session_user_name text) RETURNS void AS $$
    INSERT INTO "Notes" ("Note_Text", "Pinned_Indicator", "Created_By") VALUES ("@Note_Text", "@Pinned_Indicator", session_user_name);
$$ LANGUAGE sql;

CREATE FUNCTION "GetNote"("@Note_Id" int, session_user_name text) RETURNS SETOF "Notes" AS $$
    SELECT * FROM "Notes" WHERE "Note_Id" = "@Note_Id";
$$ LANGUAGE sql;

CREATE FUNCTION "GetNotes"("@Pinned_Indicator" text, session_user_name text) RETURNS SETOF "Notes" AS $$
    SELECT * FROM "Notes" WHERE "@Pinned_Indicator" IS NULL OR "Pinned_Indicator" = "@Pinned_Indicator" ORDER BY "Note_Id";
$$ LANGUAGE sql;

CREATE FUNCTION "GetNotesAndTags"(session_user_name text) RETURNS SETOF refcursor AS $$
DECLARE
    notes refcursor := 'notes';
    tags refcursor := 'tags';
BEGIN
    OPEN notes FOR SELECT * FROM "Notes" ORDER BY "Note_Id";
    RETURN NEXT notes;
    OPEN tags FOR SELECT * FROM "Tags" ORDER BY "Note_Id", "Tag_Name";
    RETURN NEXT tags;
END
$$ LANGUAGE plpgsql;

CREATE FUNCTION "CountNotes"("@Pinned_Indicator" text, OUT "@Note_Count" int, session_user_name text) AS $$
    SELECT count(*)::int FROM "Notes" WHERE "@Pinned_Indicator" IS NULL OR "Pinned_Indicator" = "@Pinned_Indicator";
$$ LANGUAGE sql;

CREATE FUNCTION "GetStoredProcs"(session_user_name text) RETURNS SETOF "StoredProcs" AS $$
    SELECT * FROM "StoredProcs";
$$ LANGUAGE sql;

CREATE FUNCTION "GetApiKeys"(session_user_name text) RETURNS SETOF "ApiKeys" AS $$
    SELECT * FROM "ApiKeys";
$$ LANGUAGE sql;

CREATE FUNCTION "GetApiKey"("@ApiKey_Text" text, session_user_name text) RETURNS SETOF "ApiKeys" AS $$
    SELECT * FROM "ApiKeys" WHERE "ApiKey_Text" = "@ApiKey_Text";
$$ LANGUAGE sql;

CREATE FUNCTION "LogApiRequest"("@ApiKey_Text" text, "@Request_Date" timestamptz, "@Request_Url" text, "@Request_Method" text,
    "@Request_IpAddress" text, "@Response_Code" int, "@Request_Bytes" bytea, "@Response_Bytes" bytea, session_user_name text) RETURNS void AS $$
    INSERT INTO "ApiAccessLog" ("ApiKey_Text", "Request_Date", "Request_Url", "Request_Method", "Request_IpAddress", "Response_Code", "Request_Bytes", "Response_Bytes")
    VALUES ("@ApiKey_Text", "@Request_Date", "@Request_Url", "@Request_Method", "@Request_IpAddress", "@Response_Code", "@Request_Bytes", "@Response_Bytes");
$$ LANGUAGE sql;

INSERT INTO "StoredProcs" ("StoredProc_Name", "Internal_Indicator", "OutputPropertyNames_Csv", "Description_Text", "Remarks_Text") VALUES
    ('AddNote', 'N', NULL, 'Adds a note.', NULL),
    ('GetNote', 'N', NULL, 'Returns one note.', NULL),
    ('GetNotes', 'N', NULL, 'Returns the notes, only the pinned or unpinned ones when Pinned_Indicator is given.', E'Example:\n\t/api/json/GetNotes?Pinned_Indicator=Y'),
    ('GetNotesAndTags', 'N', NULL, 'Returns all notes and all tags.', NULL),
    ('CountNotes', 'N', 'Note_Count', 'Counts the notes.', NULL),
    ('LogApiRequest', 'Y', NULL, 'Writes the API access log.', NULL);

INSERT INTO "ApiKeys" VALUES
    ('example-key', '<Object Type="Privobex.Extensions.ApiKey, Privobex.Web"><AllowNativeApi>true</AllowNativeApi></Object>');

INSERT INTO "Notes" ("Note_Text", "Pinned_Indicator", "Created_By") VALUES
    ('Welcome to the example.', 'Y', 'setup'),
    ('Notes come from PostgreSQL functions.', 'N', 'setup');
INSERT INTO "Tags" VALUES (1, 'welcome'), (1, 'example'), (2, 'postgres');
