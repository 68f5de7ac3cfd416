#!/usr/bin/env bash
# Stand-in printers for PaperSourceExplorer on Debian's CUPS: starts cupsd if it is not running,
# allows file: devices and adds one printer per PPD file beside this script, printing into
# $PRINTS/<printer>.ps. Office_Laser is in "Room 101" and the default. Safe to run twice; needs root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
PRINTS=/var/tmp/papersource-prints
mkdir -p "$PRINTS"
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd && while pgrep -x cupsd >/dev/null; do sleep 0.2; done
fi
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r | grep -q 'scheduler is running'; do sleep 0.2; done
lpadmin -p Office_Laser -E -v "file://$PRINTS/Office_Laser.ps" -P "$here/Office_Laser.ppd" -L "Room 101"
lpadmin -p Basement_Copier -E -v "file://$PRINTS/Basement_Copier.ps" -P "$here/Basement_Copier.ppd"
lpadmin -d Office_Laser
