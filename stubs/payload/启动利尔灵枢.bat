@echo off
rem Stand-in launcher of the sample payload (the real product is not in this repo): the installer checks that it exists and starts it.
echo sample payload started
