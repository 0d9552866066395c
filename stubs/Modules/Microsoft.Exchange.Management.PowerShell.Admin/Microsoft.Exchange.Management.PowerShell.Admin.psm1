# Stand-in for the Exchange 2007 management snap-in (Microsoft.Exchange.Management.PowerShell.Admin), as a module:
# the cmdlets shared with Exchange 2010's in ../Exchange.ps1, and Move-Mailbox.
. "$PSScriptRoot/../Exchange.ps1"

function Move-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$Identity, [string]$TargetDatabase)
    $organization = Read-ExchangeOrganization
    $mailbox = Find-ExchangeMailbox $organization $Identity
    if (-not $mailbox) { return }
    $mailbox.Database = $TargetDatabase
    Save-ExchangeOrganization $organization
}
