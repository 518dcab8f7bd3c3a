#!/bin/sh
# Stand-in for Ant's Windows launcher bin/ant.cmd: hands its arguments on to Debian's ant. The
# folder's lib is a link to Debian's ant lib folder.
exec ant "$@"
