# Stand-in for the package's uninstall script, servico\norlatia-desinstalar.ps1, that
# NORLATIA-Desinstalador.exe runs (MotorDesinstalador, Simulacao.Argumentos).
#   -SoProcurar: lists what the installer left, as "ACHADO <key> <value>" lines (what Inventario.Ler reads) plus lines
#     for a person; exit 0.
#   -Confirmado [-Progresso] -Carimbo c [-ApagarDados -PastaBackup p -Pareamento f]: the steps in
#     Roteiro.Montar's order (fechar, parar, copia, servico, firewall, pareamento only when
#     deleting data, remover) with the lines Leitor reads. The data copy goes to
#     <PastaBackup>\antes-de-desinstalar-<Carimbo> and is checked (files and bytes) before
#     anything is deleted; a failed copy deletes nothing and ends with PAROU and exit 1.
#   -Simular: works only on the folders it is given; the service, the firewall rules and the open
#     programs come from -SimServico (ausente|ligado|parado), -SimRegras (ausentes|presentes) and
#     -SimAbertos (names, comma-separated).
param(
    [switch]$SoProcurar, [switch]$Confirmado, [switch]$Progresso, [switch]$ApagarDados, [switch]$Simular,
    [string]$Carimbo = (Get-Date -Format 'yyyyMMdd-HHmmss'),
    [string]$Norlatia = "$env:ProgramFiles\NORLATIA",
    [string]$DadosRaiz = "$env:ProgramData\Norlatia",
    [string]$AreaDeTrabalho = [Environment]::GetFolderPath('CommonDesktopDirectory'),
    [string]$MenuIniciar = "$([Environment]::GetFolderPath('CommonPrograms'))\NORLATIA",
    [string]$ProgramasDoUsuario = "$([Environment]::GetFolderPath('Programs'))\NORLATIA",
    [string]$AreaDeTrabalhoDoUsuario = [Environment]::GetFolderPath('Desktop'),
    [string]$PastaBackup = "$env:SystemDrive\NORLATIA-Backup",
    [string]$Pareamento = $env:APPDATA,
    [string]$SimServico = 'ausente', [string]$SimRegras = 'ausentes', [string]$SimAbertos = ''
)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
trap { Write-Host "PAROU: erro inesperado: $($_.Exception.Message)"; exit 1 }

$SERVICO = 'NorlatiaServidor'
$DESINSTALADORES = 'norlatia-desinstalar.ps1', 'Desinstalar NORLATIA Commerce.bat', 'Desinstalar NORLATIA Commerce.exe'
$NOMES = @{ 'servidor-loja' = 'servidor da loja'; 'NORLATIA PDV-win32-x64' = 'NORLATIA PDV'; 'NORLATIA Retaguarda-win32-x64' = 'NORLATIA Retaguarda' }
function Diga([string]$t) { Write-Host $t }
function Junta([string]$a, [string]$b) { [IO.Path]::Combine($a, $b) }
function Filhos([string]$p) { if ($p -and (Test-Path -LiteralPath $p -PathType Container)) { @(Get-ChildItem -LiteralPath $p -Force) } else { @() } }
function Arquivos([string]$p) { @(Get-ChildItem -LiteralPath $p -Recurse -File -Force) }
function Bytes($a) { [long]($a | Measure-Object -Property Length -Sum).Sum }
function Item([string]$nome, [string]$caminho) { [pscustomobject]@{ Nome = $nome; Caminho = $caminho } }

# O que o instalador deixou neste computador.
function Procurar {
    $inv = [ordered]@{}
    if ($Simular) {
        $inv.Servico = $SimServico
        $inv.Regras = @(if ($SimRegras -eq 'presentes') { 'NORLATIA servidor da loja (8443)'; 'NORLATIA pareamento (8444)' })
        $inv.Abertos = @($SimAbertos -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })
    } else {
        $s = Get-Service -Name $SERVICO -ErrorAction SilentlyContinue
        $inv.Servico = if (-not $s) { 'ausente' } elseif ($s.Status -eq 'Running') { 'ligado' } else { 'parado' }
        $inv.Regras = @(Get-NetFirewallRule -DisplayName 'NORLATIA*' -ErrorAction SilentlyContinue | ForEach-Object { $_.DisplayName } | Sort-Object -Unique)
        $inv.Abertos = @(Get-Process | Where-Object { $_.Path -and $_.Path.StartsWith($Norlatia, 'OrdinalIgnoreCase') -and $_.ProcessName -ne $SERVICO } | ForEach-Object { $_.ProcessName } | Sort-Object -Unique)
    }
    $programas = Junta $Norlatia 'programas'
    $inv.Outros = @(foreach ($f in @(Filhos $Norlatia) + @(Filhos $programas)) {
        if ($f.FullName -eq $programas -or $DESINSTALADORES -contains $f.Name) { continue }
        Item $(if ($NOMES[$f.Name]) { $NOMES[$f.Name] } else { $f.Name }) $f.FullName
    })
    $inv.Desinstaladores = @($DESINSTALADORES | ForEach-Object { Junta $Norlatia $_ } | Where-Object { Test-Path -LiteralPath $_ } | ForEach-Object { Item 'desinstalador' $_ })
    $inv.Versoes = @($inv.Outros | Where-Object { (Split-Path $_.Caminho -Leaf) -match '\.anterior' }).Count
    $inv.Atalhos = @(foreach ($p in $MenuIniciar, $ProgramasDoUsuario, $AreaDeTrabalho, $AreaDeTrabalhoDoUsuario) {
        Filhos $p | Where-Object { $_.Extension -eq '.lnk' -and ($p -eq $MenuIniciar -or $p -eq $ProgramasDoUsuario -or $_.Name -match 'NORLATIA|YAND') } | ForEach-Object { Item "atalho $($_.BaseName)" $_.FullName }
    })
    $inv.Dados = $null
    if (Test-Path -LiteralPath $DadosRaiz -PathType Container) {
        $a = Arquivos $DadosRaiz
        if ($a.Count -gt 0) { $inv.Dados = @{ Arquivos = $a.Count; Bytes = (Bytes $a) } }
    }
    $inv.Pareamentos = @(if ($Pareamento) { foreach ($n in 'NORLATIA PDV', 'NORLATIA Retaguarda') {
        $p = Junta (Junta $Pareamento $n) 'norlatia-computador'
        if (Test-Path -LiteralPath $p -PathType Container) { Item "pareamento $n" $p }
    } })
    $inv.Nada = $inv.Servico -eq 'ausente' -and $inv.Regras.Count + $inv.Abertos.Count + $inv.Outros.Count + $inv.Desinstaladores.Count + $inv.Atalhos.Count -eq 0 -and -not $inv.Dados
    $inv
}

function Mostrar($inv, [bool]$achados) {
    Diga 'NORLATIA Commerce neste computador:'
    if ($inv.Servico -ne 'ausente') { Diga "  encontrado: servico $SERVICO ($($inv.Servico))" }
    foreach ($r in $inv.Regras) { Diga "  encontrado: regra do firewall $r" }
    foreach ($a in $inv.Abertos) { Diga "  aberto agora: $a" }
    foreach ($o in $inv.Outros + $inv.Desinstaladores + $inv.Atalhos + $inv.Pareamentos) { Diga "  encontrado: $($o.Nome) ($($o.Caminho))" }
    if ($inv.Dados) { Diga "  dados da loja ($DadosRaiz): $($inv.Dados.Arquivos) arquivos, $($inv.Dados.Bytes) bytes" }
    Diga '  driver do leitor de digital (Futronic): FICA no Windows (pode servir a outros programas)'
    if (-not $achados) { return }
    if ($inv.Servico -ne 'ausente') { Diga "ACHADO servico $($inv.Servico)" }
    foreach ($r in $inv.Regras) { Diga "ACHADO regra $r" }
    foreach ($a in $inv.Abertos) { Diga "ACHADO aberto $a" }
    foreach ($p in $NOMES.Keys) {
        $o = $inv.Outros | Where-Object { (Split-Path $_.Caminho -Leaf) -eq $p }
        if ($o) { Diga "ACHADO $(@{ 'servidor-loja' = 'servidor'; 'NORLATIA PDV-win32-x64' = 'pdv'; 'NORLATIA Retaguarda-win32-x64' = 'retaguarda' }[$p]) $($o.Caminho)" }
    }
    Diga "ACHADO versoes $($inv.Versoes)"
    Diga "ACHADO atalhos $($inv.Atalhos.Count)"
    Diga "ACHADO itens $($inv.Outros.Count)"
    Diga "ACHADO desinstaladores $($inv.Desinstaladores.Count)"
    if ($inv.Dados) { Diga "ACHADO dados $($inv.Dados.Arquivos) $($inv.Dados.Bytes) $DadosRaiz" }
    foreach ($p in $inv.Pareamentos) { Diga "ACHADO pareamento $($p.Caminho)" }
    Diga "ACHADO backup $PastaBackup"
    Diga "ACHADO norlatia $Norlatia"
}

$inv = Procurar
if ($SoProcurar) {
    Mostrar $inv $true
    if ($inv.Nada) { Diga 'Nada do NORLATIA Commerce para remover neste computador.' }
    exit 0
}
if (-not $Confirmado) { Diga 'PAROU: falta -Confirmado: rode pelo NORLATIA-Desinstalador.exe.'; exit 2 }

Mostrar $inv $false
$destino = Junta $PastaBackup "antes-de-desinstalar-$Carimbo"
$apagar = $ApagarDados -and $inv.Dados
if ($inv.Dados) { Diga "  dados da loja ($DadosRaiz): $(if ($apagar) { "vao ser APAGADOS, depois de copiados para $destino" } else { 'FICAM neste computador' })" }
Diga ''
if ($inv.Nada) { Diga 'Nada do NORLATIA Commerce para remover neste computador.'; exit 0 }
$T = if ($ApagarDados) { 7 } else { 6 }

Diga "1/$T fechando o PDV e a Retaguarda"
if ($inv.Abertos.Count -eq 0) { Diga '  nenhum aberto' }
foreach ($a in $inv.Abertos) {
    if ($Simular) { Diga "  [simulado] fechando $a"; continue }
    Get-Process -Name $a -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
    Diga "  fechado: $a"
}

Diga "2/$T parando o servidor da loja"
if ($inv.Servico -eq 'ausente') { Diga '  nao ha servico' }
elseif ($inv.Servico -eq 'parado') { Diga '  ja estava parado' }
else {
    Diga 'Parando o servidor da loja...'
    if (-not $Simular) { Stop-Service -Name $SERVICO -Force }
}

if ($apagar) {
    Diga "3/$T copia de seguranca dos dados para $destino"
    $origem = (Resolve-Path -LiteralPath $DadosRaiz).ProviderPath.TrimEnd('\', '/')
    $todos = Arquivos $origem
    $bt = Bytes $todos
    $n = 0; $b = [long]0; $erro = $null
    try {
        foreach ($a in $todos) {
            $para = Junta $destino $a.FullName.Substring($origem.Length + 1)
            New-Item -ItemType Directory -Path (Split-Path $para) -Force | Out-Null
            Copy-Item -LiteralPath $a.FullName -Destination $para -Force
            $n++; $b += $a.Length
            if ($Progresso) { Diga "COPIA $n/$($todos.Count) arquivos $b/$bt bytes" }
        }
        $feitos = Arquivos $destino
        if ($feitos.Count -ne $todos.Count -or (Bytes $feitos) -ne $bt) {
            $erro = "a copia ficou com $($feitos.Count) arquivos e $(Bytes $feitos) bytes e os dados tem $($todos.Count) e $bt; confira o espaco em disco"
        }
    } catch { $erro = $_.Exception.Message }
    if ($erro) {
        if ($inv.Servico -eq 'ligado') {
            Diga 'Ligando o servidor da loja de novo'
            if (-not $Simular) { Start-Service -Name $SERVICO }
        }
        Diga "PAROU: a copia de seguranca dos dados falhou ($erro). Nada foi removido; os dados continuam em $DadosRaiz."
        exit 1
    }
    Diga "  copia feita: $($todos.Count) arquivos em $destino"
} else { Diga "3/$T copia de seguranca: nao precisa (os dados ficam)" }

$pendentes = @()
Diga "4/$T removendo o servico do Windows"
if ($inv.Servico -eq 'ausente') { Diga "  nao encontrado: servico $SERVICO" }
elseif ($Simular) { Diga "  removido [simulado]: servico $SERVICO" }
else {
    $r = (& sc.exe delete $SERVICO) -join ' '
    if ($LASTEXITCODE -eq 1072) { Diga "  servico $SERVICO marcado para remocao"; $pendentes += "servico $SERVICO" }
    elseif ($LASTEXITCODE -eq 0) { Diga "  removido: servico $SERVICO" }
    else { Diga "  NAO removido: servico $SERVICO ($r)" }
}

Diga "5/$T removendo as regras do firewall"
if ($inv.Regras.Count -eq 0) { Diga '  nao encontrada: regra do firewall NORLATIA' }
foreach ($r in $inv.Regras) {
    if ($Simular) { Diga "  removida [simulado]: regra do firewall $r"; continue }
    try { Remove-NetFirewallRule -DisplayName $r; Diga "  removida: regra do firewall $r" }
    catch { Diga "  NAO removida: regra do firewall $r" }
}

if ($ApagarDados) {
    Diga "6/$T desligando o pareamento deste usuario"
    if ($inv.Pareamentos.Count -eq 0) { Diga '  nao encontrado: pareamento deste usuario' }
    foreach ($p in $inv.Pareamentos) {
        try { Rename-Item -LiteralPath $p.Caminho -NewName "norlatia-computador.antigo-$Carimbo"; Diga "  renomeado: $($p.Nome) ($($p.Caminho)) -> norlatia-computador.antigo-$Carimbo" }
        catch { Diga "  NAO renomeado: $($p.Nome) ($($p.Caminho)) - $($_.Exception.Message)" }
    }
}

# Tira um item; o que está em uso tem até 40 s para soltar (na simulação, nenhum).
function Tirar($o) {
    $ate = (Get-Date).AddSeconds($(if ($Simular) { 0 } else { 40 })); $avisou = $false
    while ($true) {
        try { Remove-Item -LiteralPath $o.Caminho -Recurse -Force; Diga "  removido: $($o.Nome) ($($o.Caminho))"; return $true }
        catch {
            if ((Get-Date) -ge $ate) { Diga "  NAO removido: $($o.Nome) ($($o.Caminho)) - algum programa ainda usa"; return $false }
            if (-not $avisou) { Diga "  ainda em uso: $($o.Nome); aguardando ate 40 s"; $avisou = $true }
            Start-Sleep -Seconds 2
        }
    }
}

Diga "$T/$T removendo os arquivos"
$itens = @($inv.Atalhos) + @($inv.Outros)
$total = $itens.Count + $inv.Desinstaladores.Count + $(if ($apagar) { 1 } else { 0 })
$feito = 0; $removidos = 0; $falhou = $false
foreach ($o in $itens) {
    if (Tirar $o) { $removidos++ } else { $falhou = $true }
    $feito++; if ($Progresso) { Diga "ITENS $feito/$total" }
}
if ($apagar) {
    Diga '  apagando os dados da loja'
    if (Tirar (Item 'dados da loja' $DadosRaiz)) { $removidos++ } else { $falhou = $true }
    $feito++; if ($Progresso) { Diga "ITENS $feito/$total" }
}
# O desinstalador só sai quando todo o resto saiu: senão fica para rodar de novo.
if (-not $falhou) {
    foreach ($o in $inv.Desinstaladores) {
        if (Tirar $o) { $removidos++ } else { $falhou = $true }
        $feito++; if ($Progresso) { Diga "ITENS $feito/$total" }
    }
}
foreach ($p in (Junta $Norlatia 'programas'), $Norlatia, $MenuIniciar, $ProgramasDoUsuario) {
    $resto = Filhos $p
    if ($resto.Count -eq 0) { if (Test-Path -LiteralPath $p) { Remove-Item -LiteralPath $p -Force } }
    elseif ($p -eq $MenuIniciar -or $p -eq $ProgramasDoUsuario) { foreach ($f in $resto) { Diga "  ficou: $($f.FullName) - nao foi criado pelo instalador" } }
}
Diga "Removido: $removidos itens."
foreach ($p in $pendentes) { Diga "Pendente: $p (marcado para remocao pelo Windows)." }
if ($falhou) { Diga "ATENCAO: nao consegui remover tudo; o desinstalador ficou em $Norlatia para rodar de novo."; exit 0 }
Diga "Pronto: o NORLATIA Commerce foi removido deste computador$(if ($apagar) { "; a copia dos dados esta em $destino" })."
exit 0
