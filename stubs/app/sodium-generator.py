# Placeholder for the app's sodium-generator.py script, which this project does not hold; the installer checks that it ships.
