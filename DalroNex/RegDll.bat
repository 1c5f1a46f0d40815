#!/bin/sh
# Stand-in for RegDll.bat, which registers the tools' libraries on Windows: nothing to register here.
exit 0
