echo "Installing the touchpad utility"
exit 0
