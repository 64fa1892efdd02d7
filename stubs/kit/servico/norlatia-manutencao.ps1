# Stand-in for the product's maintenance script, the YANDÉ Manutenção (servico\norlatia-manutencao.ps1
# of the package). -Instalar (Motor.GuardarManutencao) puts it in the NORLATIA folder with
# NORLATIA-Manutencao.bat and its shortcuts. Run from there: "/corrigir" (the support tool's "Corrigir
# comunicação") starts the store server again; with no argument it opens the support tool's
# maintenance window (suporte\<atual.txt>\NORLATIA-Suporte.exe /manutencao).
param([switch]$Instalar, [string]$Norlatia, [string]$Atalhos, [string]$MenuIniciar, [Parameter(Position = 0)][string]$Opcao)
$ErrorActionPreference = 'Stop'
trap { Write-Host "PAROU: $($_.Exception.Message)"; exit 1 }

if ($Instalar) {
    New-Item -ItemType Directory -Force $Norlatia | Out-Null
    Copy-Item -LiteralPath $PSCommandPath (Join-Path $Norlatia 'norlatia-manutencao.ps1') -Force
    $bat = Join-Path $Norlatia 'NORLATIA-Manutencao.bat'
    Set-Content -LiteralPath $bat "@echo off`r`npowershell.exe -NoProfile -ExecutionPolicy Bypass -File `"%~dp0norlatia-manutencao.ps1`" %*`r`n" -Encoding ascii
    foreach ($lnk in (Join-Path $Atalhos 'NORLATIA Manutencao.lnk'), (Join-Path $MenuIniciar 'NORLATIA Manutencao.lnk')) {
        New-Item -ItemType Directory -Force (Split-Path $lnk) | Out-Null
        # Fora do Windows não há WScript.Shell: o atalho é um arquivo de texto com o alvo.
        if ($PSVersionTable.PSEdition -eq 'Core' -and -not $IsWindows) { Set-Content -LiteralPath $lnk $bat; continue }
        $s = (New-Object -ComObject WScript.Shell).CreateShortcut($lnk)
        $s.TargetPath = $bat; $s.WorkingDirectory = $Norlatia; $s.Save()
    }
    Write-Host "YANDE Manutencao em $bat"
    exit 0
}

if ($Opcao -eq '/corrigir') {
    Write-Host 'Ligando de novo o servidor da loja...'
    Restart-Service NorlatiaServidor -Force
    Write-Host 'Comunicacao corrigida: o servidor da loja foi ligado de novo.'
    exit 0
}
$suporte = Join-Path $PSScriptRoot 'suporte'
$versao = (Get-Content -LiteralPath (Join-Path $suporte 'atual.txt'))[0].Trim()
Start-Process (Join-Path $suporte "$versao/NORLATIA-Suporte.exe") '/manutencao'
