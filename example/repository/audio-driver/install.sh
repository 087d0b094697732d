echo "Installing the audio driver"
exit 0
