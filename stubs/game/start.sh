#!/bin/sh
# Stand-in for the game: stays running a few seconds and leaves a trace that it ran.
echo "played $(date)" >> played.log
sleep "${DALRINOR_PLAY_SECONDS:-5}"
