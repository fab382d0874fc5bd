# Placeholder for the app's sodium-launcher.py script, which this project does not hold; the installer checks that it ships.
