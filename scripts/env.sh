# Environment of a run here (sourced by test.sh and start.sh): the stand-ins of stubs/ in place
# of Windows' DLLs and programs, PUBLIC and the X display of Xvfb.
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export LD_LIBRARY_PATH="$top/stubs/win32/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$top/stubs/winget:$PATH"
export PUBLIC="$top/.run/public"
export WINGET_STUB_DATA="$top/.run/winget-packages.tsv"
export MONO_IOMAP=all
export DISPLAY="${VALNERIX_DISPLAY:-:42}"
mkdir -p "$PUBLIC"
# Xvfb with a system tray (trayer), for the tray and the forms.
# A socket left by a stopped Xvfb is no display: only an answering server counts.
if ! xdpyinfo -display "$DISPLAY" >/dev/null 2>&1; then
  (Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &)
  for _ in $(seq 1 50); do xdpyinfo -display "$DISPLAY" >/dev/null 2>&1 && break; sleep 0.2; done
  (trayer --edge bottom --align right --widthtype pixel --width 200 --height 32 >/dev/null 2>&1 &)
fi
