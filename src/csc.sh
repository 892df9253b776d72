#!/bin/sh
# Runs the C# compiler for Ralvaro.csproj. The compiler drops every '|' from its response file, and the name of
# the connection test's bundled target list holds one, so that resource is named here, on the command line.
exec dotnet "$CSC_DLL" "$@" "-resource:$(dirname "$0")/Data/hedefler.csv,2><<839/|0#'"
