# Stand-in for the product's program script (servico\norlatia-programas.ps1 of the package): puts
# the PDV and the Retaguarda from the package into the programs folder, with their shortcuts and
# the package's VERSAO.txt, and keeps the version it replaces (Motor.Programas). With -Simular a
# shortcut is a small text file holding its target. Why it stops goes out as "PAROU: <why>"
# before exit code 1.
param(
    [string]$Kit, [string]$Para, [string]$Atalhos, [string]$MenuIniciar, [string]$Programas,
    [switch]$Atualizador, [string]$Dados, [switch]$Simular, [string]$Temporarias)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$Carimbo = Get-Date -Format 'yyyyMMdd-HHmmss'
$Quais = @{ pdv = 'NORLATIA PDV-win32-x64', 'NORLATIA PDV'; retaguarda = 'NORLATIA Retaguarda-win32-x64', 'NORLATIA Retaguarda' }

function Parou([string]$porque) { Write-Host "PAROU: $porque"; exit 1 }
trap { Parou $_.Exception.Message }

function Atalho([string]$lnk, [string]$alvo) {
    New-Item -ItemType Directory -Force (Split-Path $lnk) | Out-Null
    if ($Simular) { Set-Content -LiteralPath $lnk $alvo; return }
    $s = (New-Object -ComObject WScript.Shell).CreateShortcut($lnk)
    $s.TargetPath = $alvo; $s.WorkingDirectory = Split-Path $alvo; $s.Save()
}

$feitos = @()
foreach ($q in $Programas.Split(',')) {
    if (-not $Quais.ContainsKey($q)) { Parou "programa desconhecido: $q" }
    $pasta, $nome = $Quais[$q]
    $origem = Join-Path $Kit "programas/$pasta"
    if (-not (Test-Path -LiteralPath (Join-Path $origem "$nome.exe"))) { Parou "o pacote nao traz $nome ($origem)." }
    $alvo = Join-Path $Para $pasta
    if (-not $Simular -and (Get-Process -Name $nome -ErrorAction SilentlyContinue)) { Parou "feche o $nome antes de continuar." }
    if (Test-Path -LiteralPath $alvo) {
        $guarda = "$alvo.anterior-$Carimbo"
        # O atualizador deixa no lugar o que não mudou (o motor de tela) e troca só o resto.
        if ($Atualizador) { Copy-Item -LiteralPath $alvo $guarda -Recurse } else { Move-Item -LiteralPath $alvo $guarda }
        Write-Host "$nome`: a versao instalada ficou em $guarda"
    }
    New-Item -ItemType Directory -Force $alvo | Out-Null
    $iguais = 0; $trocados = 0
    foreach ($f in Get-ChildItem -LiteralPath $origem -Recurse -File -Force) {
        $copia = Join-Path $alvo $f.FullName.Substring((Get-Item -LiteralPath $origem).FullName.TrimEnd('\', '/').Length + 1)
        if ((Test-Path -LiteralPath $copia) -and (Get-FileHash -LiteralPath $copia).Hash -eq (Get-FileHash -LiteralPath $f.FullName).Hash) { $iguais++; continue }
        New-Item -ItemType Directory -Force (Split-Path $copia) | Out-Null
        Copy-Item -LiteralPath $f.FullName $copia -Force; $trocados++
    }
    $exe = Join-Path $alvo "$nome.exe"
    Atalho (Join-Path $Atalhos "$nome.lnk") $exe
    Atalho (Join-Path $MenuIniciar "$nome.lnk") $exe
    Write-Host "$nome em $alvo ($trocados arquivos copiados, $iguais reaproveitados), com atalho na area de trabalho e no menu Iniciar"
    $feitos += $pasta
}

if (Test-Path -LiteralPath (Join-Path $Kit 'VERSAO.txt')) { Copy-Item -LiteralPath (Join-Path $Kit 'VERSAO.txt') $Para -Force }

# Versões guardadas além da mais nova de cada programa vão embora.
$velhos = @()
foreach ($pasta in $feitos) { $velhos += @(Get-ChildItem -LiteralPath $Para -Directory -Filter "$pasta.anterior-*" | Sort-Object Name -Descending | Select-Object -Skip 1) }
if ($velhos.Count -eq 0) { Write-Host 'limpeza: N/A - nada a limpar'; exit 0 }
$bytes = 0
foreach ($v in $velhos) {
    $bytes += (Get-ChildItem -LiteralPath $v.FullName -Recurse -File -Force | Measure-Object Length -Sum).Sum
    Remove-Item -LiteralPath $v.FullName -Recurse -Force
    Write-Host "  limpeza: removido $($v.FullName)"
}
Write-Host ('limpeza: total liberado ' + ($bytes / 1MB).ToString('N1', [Globalization.CultureInfo]'pt-BR') + ' MB')
exit 0
