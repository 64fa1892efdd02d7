# Stand-in for the product's service script (servico\norlatia-servico.ps1 of the package): installs,
# updates, starts, copies and recovers the store server for the installer (Motor.Servico). With
# -Simular it works only in the folders it is given (the simulation root), the Windows service is
# the file SERVICO-SIMULADO.txt in the server folder and the firewall and folder rights are only told.
# Why it stops goes out as "PAROU: <why>" before exit code 1.
param(
    [Parameter(Mandatory = $true)][string]$Acao,
    [string]$Kit, [string]$Destino, [string]$Dados,
    [switch]$Simular, [string]$SimServico = 'ausente', [string]$Temporarias,
    [switch]$Atualizador, [string]$PastaCopia, [string]$ArquivoRecuperacao)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$Norlatia = Split-Path $Destino
$Carimbo = Get-Date -Format 'yyyyMMdd-HHmmss'
$Config = Join-Path $Dados 'config/store-node.json'
$Cofre = Join-Path $Dados 'cofre'
$Marca = Join-Path $Destino 'SERVICO-SIMULADO.txt'
# A pasta das cópias: NORLATIA-Backup na raiz do disco (na simulação, na raiz de teste).
$Backup = if ($Simular) { Join-Path (Split-Path (Split-Path (Split-Path $Dados))) 'NORLATIA-Backup' } else { Join-Path $env:SystemDrive 'NORLATIA-Backup' }

function Parou([string]$porque) { Write-Host "PAROU: $porque"; exit 1 }
trap { Parou $_.Exception.Message }

function Servidor([string]$estado) {
    if ($Simular) {
        if ($SimServico -eq 'ausente' -and -not (Test-Path -LiteralPath $Marca)) { Write-Host '  nao ha servico'; return }
        Set-Content -LiteralPath $Marca $estado
        Write-Host "  [simulado] servico $estado"
    } elseif ($estado -eq 'ligado') { Start-Service NorlatiaServidor }
    elseif (Get-Service NorlatiaServidor -ErrorAction SilentlyContinue) { Stop-Service NorlatiaServidor -Force }
}
function Parar { Write-Host 'Parando o servidor da loja...'; Servidor 'parado' }
function Ligar {
    if (-not (Test-Path -LiteralPath $Config)) { Write-Host "  o servidor fica parado: nao ha loja configurada em $Dados"; return }
    Write-Host 'Ligando o servidor da loja...'; Servidor 'ligado'
}

function Relativo([string]$base, [string]$f) { $f.Substring((Get-Item -LiteralPath $base -Force).FullName.TrimEnd('\', '/').Length + 1).Replace('\', '/') }
function Arquivos([string]$pasta) { @(Get-ChildItem -LiteralPath $pasta -Recurse -File -Force) }

# Copia os itens (arquivos e pastas de $de) para $para e confere cada arquivo pelo SHA-256.
function CopiarConferindo([string]$de, $itens, [string]$para) {
    New-Item -ItemType Directory -Force $para | Out-Null
    foreach ($i in $itens) { Copy-Item -LiteralPath $i.FullName $para -Recurse -Force }
    $n = 0; $bytes = 0
    foreach ($i in $itens) {
        foreach ($f in $(if ($i.PSIsContainer) { Arquivos $i.FullName } else { $i })) {
            $c = Join-Path $para (Relativo $de $f.FullName)
            if (-not (Test-Path -LiteralPath $c) -or (Get-FileHash -LiteralPath $c).Hash -ne (Get-FileHash -LiteralPath $f.FullName).Hash) { Parou "a copia saiu diferente do original em $c (confira o espaco em disco)." }
            $n++; $bytes += $f.Length
        }
    }
    Write-Host "  conferido: $n arquivos, $bytes bytes em $para"
}

# A cópia dos dados: tudo da pasta de dados menos o zerar, as lojas de antes de zerar e os registros.
function CopiarDados([string]$pasta) {
    if (-not (Test-Path -LiteralPath $Config)) { Parou "nao ha loja configurada em $Dados para copiar." }
    $alvo = Join-Path $pasta "norlatia-copia-$Carimbo"
    $itens = @(Get-ChildItem -LiteralPath $Dados -Force | Where-Object { $_.Name -notmatch '^(zerar|antes-de-zerar-.*|recuperacao-incompleta-.*|zerada-.*|logs)$' })
    CopiarConferindo $Dados $itens $alvo
    Write-Host "copia dos dados em $alvo"
}

function ChavesDoCofre {
    if ((Test-Path -LiteralPath $Cofre) -and (Arquivos $Cofre).Count -gt 0) { Write-Host '  as chaves do cofre ja existem: ficam'; return }
    New-Item -ItemType Directory -Force $Cofre | Out-Null
    $chave = New-Object byte[] 32
    [Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($chave)
    [IO.File]::WriteAllBytes((Join-Path $Cofre 'chave-do-cofre.bin'), $chave)
    Write-Host '  chaves do cofre novas'
}

# A cópia de recuperação do cofre: as chaves em JSON, cifradas (AES-256-CBC) com HMAC-SHA256;
# as duas chaves saem da senha pelo PBKDF2-SHA256.
function Derivar([string]$senha, [byte[]]$sal) {
    $k = New-Object Security.Cryptography.Rfc2898DeriveBytes($senha, $sal, 200000, [Security.Cryptography.HashAlgorithmName]::SHA256)
    try { , $k.GetBytes(64) } finally { $k.Dispose() }
}
function Selar([string]$senha) {
    $m = @{}
    foreach ($f in Arquivos $Cofre) { $m[(Relativo $Cofre $f.FullName)] = [Convert]::ToBase64String([IO.File]::ReadAllBytes($f.FullName)) }
    $claro = [Text.Encoding]::UTF8.GetBytes((ConvertTo-Json $m -Compress))
    $sal = New-Object byte[] 16; $iv = New-Object byte[] 16
    $rng = [Security.Cryptography.RandomNumberGenerator]::Create(); $rng.GetBytes($sal); $rng.GetBytes($iv)
    $k = Derivar $senha $sal
    $aes = [Security.Cryptography.Aes]::Create(); $aes.Key = [byte[]]$k[0..31]; $aes.IV = $iv
    $cifra = $aes.CreateEncryptor().TransformFinalBlock($claro, 0, $claro.Length)
    $mac = [Security.Cryptography.HMACSHA256]::new([byte[]]$k[32..63]).ComputeHash([byte[]]($iv + $cifra))
    ConvertTo-Json @{ formato = 'norlatia-cofre-recuperacao-1'; sal = [Convert]::ToBase64String($sal); iv = [Convert]::ToBase64String($iv)
        cifra = [Convert]::ToBase64String($cifra); hmac = [Convert]::ToBase64String($mac) }
}
function Abrir([string]$arquivo, [string]$senha, [string]$seFalhar) {
    $conteudo = Get-Content -LiteralPath $arquivo -Raw | ConvertFrom-Json
    if ($conteudo.formato -ne 'norlatia-cofre-recuperacao-1') { Parou "$arquivo nao e uma copia de recuperacao do cofre. $seFalhar" }
    $iv = [Convert]::FromBase64String($conteudo.iv); $cifra = [Convert]::FromBase64String($conteudo.cifra)
    $k = Derivar $senha ([Convert]::FromBase64String($conteudo.sal))
    $mac = [Security.Cryptography.HMACSHA256]::new([byte[]]$k[32..63]).ComputeHash([byte[]]($iv + $cifra))
    if ([Convert]::ToBase64String($mac) -ne $conteudo.hmac) { Parou "as chaves do cofre NAO foram restauradas: a senha nao abre $arquivo (confira a senha e o arquivo). $seFalhar" }
    $aes = [Security.Cryptography.Aes]::Create(); $aes.Key = [byte[]]$k[0..31]; $aes.IV = $iv
    [Text.Encoding]::UTF8.GetString($aes.CreateDecryptor().TransformFinalBlock($cifra, 0, $cifra.Length)) | ConvertFrom-Json
}
function DevolverChaves($chaves) {
    foreach ($p in $chaves.PSObject.Properties) {
        $f = Join-Path $Cofre $p.Name
        New-Item -ItemType Directory -Force (Split-Path $f) | Out-Null
        [IO.File]::WriteAllBytes($f, [Convert]::FromBase64String($p.Value))
        Write-Host "  de volta ao cofre: $($p.Name)"
    }
}

# O que está em $Dados com o nome de um item que chega vai para zerada-<carimbo>: nada é apagado.
function Afastar([string]$nome) {
    $velho = Join-Path $Dados $nome
    if (-not (Test-Path -LiteralPath $velho)) { return }
    $guarda = Join-Path $Dados "zerada-$Carimbo"
    New-Item -ItemType Directory -Force $guarda | Out-Null
    Move-Item -LiteralPath $velho (Join-Path $guarda $nome)
    Write-Host "  $nome da loja zerada guardado em $guarda"
}

# Versões guardadas além da mais nova e atualizadores baixados vão embora.
function Limpeza {
    $velhos = @(Get-ChildItem -LiteralPath $Norlatia -Directory -Filter 'servidor-loja.anterior-*' | Sort-Object Name -Descending | Select-Object -Skip 1)
    $pastaTemp = if ($Temporarias) { $Temporarias } else { [IO.Path]::GetTempPath() }
    $velhos += @(Get-ChildItem -LiteralPath $pastaTemp -File -Filter 'NORLATIA-*.exe' -ErrorAction SilentlyContinue)
    if ($velhos.Count -eq 0) { Write-Host 'limpeza: N/A - nada a limpar'; return }
    $bytes = 0
    foreach ($v in $velhos) {
        $bytes += ($(if ($v.PSIsContainer) { Arquivos $v.FullName } else { $v }) | Measure-Object Length -Sum).Sum
        Remove-Item -LiteralPath $v.FullName -Recurse -Force
        Write-Host "  limpeza: removido $($v.FullName)"
    }
    Write-Host ('limpeza: total liberado ' + ($bytes / 1MB).ToString('N1', [Globalization.CultureInfo]'pt-BR') + ' MB')
}

switch ($Acao) {
    'instalar' {
        Write-Host "1/6 copiando o servidor para $Destino"
        New-Item -ItemType Directory -Force $Destino | Out-Null
        foreach ($p in 'servico', 'servidor', 'node', 'VERSAO.txt') {
            $de = Join-Path $Kit $p
            if (-not (Test-Path -LiteralPath $de)) { if ($p -ne 'VERSAO.txt') { Parou "o pacote nao traz $p" } else { continue } }
            Copy-Item -LiteralPath $de $Destino -Recurse -Force
        }
        Write-Host "2/6 protegendo a pasta de dados $Dados"
        New-Item -ItemType Directory -Force $Dados | Out-Null
        $direitos = "`"$Dados`" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F /grant:r *S-1-5-32-544:(OI)(CI)F"
        if ($Simular) { Write-Host "  [simulado] icacls $direitos" } else { cmd /c "icacls $direitos" | Out-Null }
        Write-Host '3/6 chaves do cofre'
        ChavesDoCofre
        Write-Host '4/6 registrando o servico "NORLATIA - servidor da loja"'
        if ($Simular) { Set-Content -LiteralPath $Marca 'parado'; Write-Host "  [simulado] servico registrado ($Marca)" }
        elseif (-not (Get-Service NorlatiaServidor -ErrorAction SilentlyContinue)) {
            New-Service -Name NorlatiaServidor -DisplayName 'NORLATIA - servidor da loja' -StartupType Automatic `
                -BinaryPathName "`"$Destino\servico\NorlatiaServidor.exe`" --config `"$Config`"" | Out-Null
        }
        Write-Host '5/6 liberando as portas 8443 e 8444 para a rede local da loja'
        foreach ($porta in 8443, 8444) {
            if ($Simular) { Write-Host "  [simulado] regra do firewall NORLATIA servidor da loja $porta (TCP, rede local)" }
            else { New-NetFirewallRule -DisplayName "NORLATIA servidor da loja $porta" -Direction Inbound -Protocol TCP -LocalPort $porta -RemoteAddress LocalSubnet -Profile Any -Action Allow | Out-Null }
        }
        Write-Host '6/6 ligando o servidor da loja'
        Ligar
    }
    'atualizar' {
        if (-not (Test-Path -LiteralPath (Join-Path $Destino 'servico'))) { Parou "o servidor da loja nao esta instalado em $Destino." }
        Write-Host '1/5 copiando os dados antes de atualizar'
        if (Test-Path -LiteralPath $Config) { CopiarDados $Backup } else { Write-Host '  nao ha loja configurada: nada a copiar' }
        Write-Host '2/5 parando o servidor da loja'
        Parar
        $guarda = "$Destino.anterior-$Carimbo"
        Write-Host "3/5 guardando a versao instalada em $guarda"
        New-Item -ItemType Directory -Force $guarda | Out-Null
        Copy-Item -Path (Join-Path $Destino '*') $guarda -Recurse -Force
        Write-Host '4/5 instalando a versao nova'
        foreach ($p in 'servico', 'servidor', 'node') {
            $de = Join-Path $Kit $p; $para = Join-Path $Destino $p
            if (-not (Test-Path -LiteralPath $de)) { Parou "o pacote nao traz $p" }
            # O atualizador reaproveita o Node instalado quando ele é igual ao do pacote.
            if ($Atualizador -and $p -eq 'node' -and (Test-Path -LiteralPath $para) -and
                (Get-FileHash -LiteralPath (Join-Path $de 'node.exe')).Hash -eq (Get-FileHash -LiteralPath (Join-Path $para 'node.exe')).Hash) { Write-Host '  node: igual ao instalado, reaproveitado'; continue }
            if (Test-Path -LiteralPath $para) { Remove-Item -LiteralPath $para -Recurse -Force }
            Copy-Item -LiteralPath $de $Destino -Recurse -Force
            Write-Host "  $p trocado"
        }
        if (Test-Path -LiteralPath (Join-Path $Kit 'VERSAO.txt')) { Copy-Item -LiteralPath (Join-Path $Kit 'VERSAO.txt') $Destino -Force }
        Write-Host '5/5 ligando o servidor da loja'
        Ligar
        Limpeza
    }
    'ligar' {
        if (-not (Test-Path -LiteralPath $Config)) { Parou "a loja nao esta configurada em $Dados." }
        ChavesDoCofre
        Ligar
    }
    'copia' {
        $pasta = if ($PastaCopia) { $PastaCopia } else { $Backup }
        Write-Host '1/3 parando o servidor da loja'
        Parar
        Write-Host "2/3 copiando os dados para $pasta"
        CopiarDados $pasta
        Write-Host '3/3 ligando o servidor da loja de novo'
        Ligar
    }
    'cofre' {
        if (-not $PastaCopia -or -not (Test-Path -LiteralPath $PastaCopia -PathType Container)) { Parou 'escolha a pasta do pendrive (uma pasta que exista).' }
        $senha = [Console]::In.ReadLine(); $repetida = [Console]::In.ReadLine()
        if ($senha -ne $repetida) { Parou 'as duas senhas nao sao iguais.' }
        if ($senha.Length -lt 12) { Parou 'a senha de recuperacao precisa ter ao menos 12 caracteres.' }
        if (-not (Test-Path -LiteralPath $Cofre) -or (Arquivos $Cofre).Count -eq 0) { Parou "nao ha chaves do cofre em $Cofre." }
        $arquivo = Join-Path $PastaCopia ('NORLATIA-COFRE-RECUPERACAO-' + [Environment]::MachineName.ToLowerInvariant() + "-$Carimbo.yrec")
        Write-Host "1/2 gravando a copia de recuperacao do cofre em $arquivo"
        Set-Content -LiteralPath $arquivo (Selar $senha) -Encoding ascii
        Write-Host '2/2 conferindo: abrindo a copia com a senha'
        $volta = Abrir $arquivo $senha ''
        foreach ($f in Arquivos $Cofre) {
            if ($volta.(Relativo $Cofre $f.FullName) -ne [Convert]::ToBase64String([IO.File]::ReadAllBytes($f.FullName))) { Parou "a copia de recuperacao saiu diferente do cofre ($arquivo)." }
        }
        Write-Host "copia de recuperacao do cofre gravada e conferida: $arquivo"
    }
    'recuperar' {
        $senha = [Console]::In.ReadLine()
        Write-Host "1/4 abrindo a copia de recuperacao do cofre $ArquivoRecuperacao"
        $chaves = Abrir $ArquivoRecuperacao $senha 'Nada foi trazido para este computador.'
        Write-Host "2/4 conferindo a copia dos dados $PastaCopia"
        if (-not (Test-Path -LiteralPath (Join-Path $PastaCopia 'config/store-node.json'))) { Parou "$PastaCopia nao e uma copia dos dados da loja (falta config\store-node.json)." }
        if (Test-Path -LiteralPath $Config) { Parou "este computador ja tem uma loja em $Dados; a recuperacao e para um computador sem a loja." }
        Write-Host "3/4 trazendo os dados para $Dados"
        CopiarConferindo $PastaCopia @(Get-ChildItem -LiteralPath $PastaCopia -Force) $Dados
        Write-Host '4/4 devolvendo as chaves do cofre a este computador'
        DevolverChaves $chaves
    }
    'recuperar-zerada' {
        $senha = [Console]::In.ReadLine()
        Write-Host "1/5 abrindo a copia de recuperacao do cofre $ArquivoRecuperacao"
        $chaves = Abrir $ArquivoRecuperacao $senha 'Nada da copia foi trazido; a loja continua zerada (corrija e rode de novo).'
        if (-not (Test-Path -LiteralPath (Join-Path $PastaCopia 'config/store-node.json'))) { Parou "$PastaCopia nao e uma copia dos dados da loja (falta config\store-node.json)." }
        Write-Host '2/5 parando o servidor da loja'
        Parar
        Write-Host "3/5 trazendo a copia $PastaCopia para $Dados"
        $itens = @(Get-ChildItem -LiteralPath $PastaCopia -Force)
        foreach ($i in $itens) { Afastar $i.Name }
        CopiarConferindo $PastaCopia $itens $Dados
        Write-Host '4/5 devolvendo as chaves do cofre a este computador'
        DevolverChaves $chaves
        Write-Host '5/5 ligando o servidor da loja com a loja recuperada'
        Ligar
    }
    'voltar-zerar' {
        $antes = if ($PastaCopia) { Get-Item -LiteralPath $PastaCopia } else { Get-ChildItem -LiteralPath $Dados -Directory -Filter 'antes-de-zerar-*' | Sort-Object Name -Descending | Select-Object -First 1 }
        if (-not $antes -or $antes.Parent.FullName.TrimEnd('\', '/') -ne (Get-Item -LiteralPath $Dados).FullName.TrimEnd('\', '/') -or $antes.Name -notlike 'antes-de-zerar-*' -or -not (Test-Path -LiteralPath (Join-Path $antes.FullName 'config/store-node.json'))) { Parou "nao ha loja de antes de zerar em $Dados (pasta antes-de-zerar-... com config\store-node.json)." }
        Write-Host '1/3 parando o servidor da loja'
        Parar
        Write-Host "2/3 devolvendo a loja de $($antes.FullName)"
        foreach ($i in Get-ChildItem -LiteralPath $antes.FullName -Force | Sort-Object Name) {
            Afastar $i.Name
            Move-Item -LiteralPath $i.FullName (Join-Path $Dados $i.Name)
            Write-Host "  de volta: $($i.Name)"
        }
        Remove-Item -LiteralPath $antes.FullName
        Write-Host '3/3 ligando o servidor da loja'
        Ligar
    }
    default { Parou "acao desconhecida: $Acao" }
}
exit 0
