#!/bin/sh
# Stand-in for npm.cmd: hands on to this machine's npm.
exec npm "$@"
