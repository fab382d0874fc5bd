# Placeholder for the app's sodium-live.py script, which this project does not hold; the installer checks that it ships.
