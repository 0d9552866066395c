# Stand-in for the Exchange server: the cmdlets that both management snap-ins' stand-ins hold, dot-sourced by each.
# The organization is kept in the JSON file that the environment variable EXCHANGE_ORG names.

function Read-ExchangeOrganization { Get-Content -Raw $env:EXCHANGE_ORG | ConvertFrom-Json }

function Save-ExchangeOrganization($Organization) {
    ConvertTo-Json -InputObject $Organization -Depth 10 | Set-Content $env:EXCHANGE_ORG
}

# The mailbox whose alias or e-mail address is the identity, case aside; none writes a non-terminating error.
function Find-ExchangeMailbox($Organization, $Identity) {
    $mailbox = $Organization.Mailboxes | Where-Object { $_.Alias -eq $Identity -or $_.EmailAddress -eq $Identity }
    if (-not $mailbox) { Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found." }
    $mailbox
}

function Enable-Mailbox {
    [CmdletBinding()]
    param([string]$Identity, [string]$Database, [string]$Alias, [string]$DomainController)
    $organization = Read-ExchangeOrganization
    if (Find-ExchangeMailbox $organization $Identity 2>$null) {
        Write-Error "The user '$Identity' already has a mailbox."
        return
    }
    $default = $organization.ActiveSyncMailboxPolicies | Where-Object IsDefaultPolicy | Select-Object -First 1
    $organization.Mailboxes += [pscustomobject]@{
        EmailAddress = $Identity
        Alias = $Alias
        Database = $Database
        CasMailbox = [pscustomobject]@{
            ActiveSyncEnabled = $true
            ActiveSyncMailboxPolicy = $default.Name
            OWAEnabled = $true
            OwaMailboxPolicy = $null
            ImapEnabled = $true
            ImapUseProtocolDefaults = $true
            ImapMessagesRetrievalMimeFormat = 'BestBodyFormat'
            PopEnabled = $true
            PopUseProtocolDefaults = $true
            PopMessagesRetrievalMimeFormat = 'BestBodyFormat'
            MAPIEnabled = $true
        }
        CalendarProcessing = [pscustomobject]@{
            AutomateProcessing = 'AutoUpdate'
            RemoveForwardedMeetingNotifications = $false
            RemoveOldMeetingMessages = $true
            AddNewRequestsTentatively = $true
            ProcessExternalMeetingMessages = $false
        }
        MailboxPermissions = @([pscustomobject]@{
            User = 'NT AUTHORITY\SELF'; AccessRights = @('FullAccess', 'ReadPermission'); IsInherited = $false; Deny = $false })
        ADPermissions = @([pscustomobject]@{
            User = 'NT AUTHORITY\SELF'; ExtendedRights = @('Send-As'); IsInherited = $false; Deny = $false })
    }
    Save-ExchangeOrganization $organization
}

function Remove-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([string]$Identity, [switch]$Permanent, [string]$DomainController)
    $organization = Read-ExchangeOrganization
    $mailbox = Find-ExchangeMailbox $organization $Identity
    if (-not $mailbox) { return }
    $organization.Mailboxes = @($organization.Mailboxes | Where-Object { $_ -ne $mailbox })
    Save-ExchangeOrganization $organization
}

function Get-CasMailbox {
    [CmdletBinding()]
    param([string]$Identity)
    (Find-ExchangeMailbox (Read-ExchangeOrganization) $Identity).CasMailbox
}

function Get-CalendarProcessing {
    [CmdletBinding()]
    param([string]$Identity)
    (Find-ExchangeMailbox (Read-ExchangeOrganization) $Identity).CalendarProcessing
}

function Get-MailboxPermission {
    [CmdletBinding()]
    param([string]$Identity)
    (Find-ExchangeMailbox (Read-ExchangeOrganization) $Identity).MailboxPermissions
}

function Get-ADPermission {
    [CmdletBinding()]
    param([string]$Identity)
    (Find-ExchangeMailbox (Read-ExchangeOrganization) $Identity).ADPermissions
}

function Get-OwaMailboxPolicy { (Read-ExchangeOrganization).OwaMailboxPolicies }

function Get-ActiveSyncMailboxPolicy { (Read-ExchangeOrganization).ActiveSyncMailboxPolicies }
