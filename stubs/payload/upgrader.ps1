# Stand-in for the product's upgrader script in the sample payload: the installer only registers it as the PritarioUpgrader task.
Write-Output "sample upgrader: nothing to do"
