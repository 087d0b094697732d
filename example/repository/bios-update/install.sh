echo "The BIOS update needs the power adapter: not installed"
exit 1
