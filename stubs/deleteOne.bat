#!/bin/sh
# Stand-in for deleteOne.bat, a helper installed beside the client: deletes the path it is given,
# a file or a folder, backslashes taken as separators.
rm -rf -- "$(printf '%s' "$1" | tr '\\' '/')"
