#!/bin/sh
# The client update that the controller stand-in offers: running it only leaves a marker beside it.
date > "$(dirname "$0")/updated"
