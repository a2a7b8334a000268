#!/bin/sh
# Stand-in for the Steam client's console (steam.exe), for SteamLibraryCatalog.ReadLicenses.
# A test copies it into its Steam folder as steam.exe, with licenses.txt beside it. Called as
# `steam.exe -ifrunning +licenses_print +app_status 7`, it appends to logs/console_log.txt what the
# client prints: the command line, the license blocks of licenses.txt and the "App Status 7" line,
# each with the client's "[date time] " prefix. Any other command prints nothing.
dir=$(dirname "$0")
[ "$*" = "-ifrunning +licenses_print +app_status 7" ] || exit 0
stamp() { date '+[%Y-%m-%d %H:%M:%S] '; }
{
  echo "$(stamp)ExecCommandLine: \"$0\" $*"
  while IFS= read -r line || [ -n "$line" ]; do echo "$(stamp)$line"; done < "$dir/licenses.txt"
  echo "$(stamp)App Status 7 printed"
} >> "$dir/logs/console_log.txt"
