@echo off
rem Stand-in for the product's uninstaller launcher (servico\DESINSTALAR-NORLATIA.bat of the package,
rem left as "Desinstalar NORLATIA Commerce.bat"): runs norlatia-desinstalar.ps1 from its own folder.
powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~dp0norlatia-desinstalar.ps1" %*
pause
