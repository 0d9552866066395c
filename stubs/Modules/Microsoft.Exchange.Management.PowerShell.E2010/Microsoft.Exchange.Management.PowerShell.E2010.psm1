# Stand-in for the Exchange 2010 management snap-in (Microsoft.Exchange.Management.PowerShell.E2010), as a module:
# the cmdlets shared with Exchange 2007's in ../Exchange.ps1, and its move requests.
. "$PSScriptRoot/../Exchange.ps1"

# Moves the mailbox at once, and keeps a completed move request for it.
function New-MoveRequest {
    [CmdletBinding()]
    param([string]$Identity, [string]$TargetDatabase, [string]$DomainController)
    $organization = Read-ExchangeOrganization
    $mailbox = Find-ExchangeMailbox $organization $Identity
    if (-not $mailbox) { return }
    if ($organization.MoveRequests | Where-Object Mailbox -eq $mailbox.Alias) {
        Write-Error "The mailbox '$Identity' already has a move request."
        return
    }
    $mailbox.Database = $TargetDatabase
    $organization.MoveRequests += [pscustomobject]@{ Mailbox = $mailbox.Alias; TargetDatabase = $TargetDatabase; Status = 'Completed' }
    Save-ExchangeOrganization $organization
}

function Remove-MoveRequest {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$Identity)
    $organization = Read-ExchangeOrganization
    $mailbox = Find-ExchangeMailbox $organization $Identity
    if (-not $mailbox) { return }
    if (-not ($organization.MoveRequests | Where-Object Mailbox -eq $mailbox.Alias)) {
        Write-Error "The mailbox '$Identity' has no move request."
        return
    }
    $organization.MoveRequests = @($organization.MoveRequests | Where-Object Mailbox -ne $mailbox.Alias)
    Save-ExchangeOrganization $organization
}
