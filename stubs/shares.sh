#!/bin/sh
# Stand-in for the Windows host's system drive and the destination machines' shares, under Wine.
# With WINEPREFIX set: makes the prefix if it has no drive_c yet, creates the source folder
# C:\QuanevelFiles\Vault\Temp, and for each NAME given the folder that Wine serves as
# \\NAME\QuanevelSQLBackups.
set -e
: "${WINEPREFIX:?set WINEPREFIX}"
[ -d "$WINEPREFIX/drive_c" ] || wineboot -i
mkdir -p "$WINEPREFIX/drive_c/QuanevelFiles/Vault/Temp"
for NAME in "$@"; do
  mkdir -p "$WINEPREFIX/dosdevices/unc/$NAME/QuanevelSQLBackups"
done
