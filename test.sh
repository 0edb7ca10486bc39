#!/usr/bin/env bash
# Builds everything and runs all tests (PostgreSQL tests against a fresh privobex_test database).
cd "$(dirname "$0")"
source tools/prepare.sh

pg_recreate_database privobex_test
export PRIVOBEX_TEST_CONNECTION=$(pg_connection_string privobex_test)
dotnet test Privobex.slnx "$@"
