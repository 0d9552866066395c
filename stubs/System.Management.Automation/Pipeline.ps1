# Part of the System.Management.Automation stand-in: runs one pipeline in PowerShell 7. It reads the request as JSON
# on standard input (SnapIns: the modules to import first; Commands: Text, IsScript and Parameters, each piped into
# the next) and prints one line of JSON last: Output (each object's properties, their values as text),
# Errors (the non-terminating errors' messages) and Failure (the terminating error's message, or null).
$request = [Console]::In.ReadToEnd() | ConvertFrom-Json
$errors = @()
$failure = $null
$results = $null
try {
    foreach ($snapIn in $request.SnapIns) { Import-Module $snapIn -ErrorAction Stop }
    foreach ($command in $request.Commands) {
        $parameters = @{}
        foreach ($parameter in $command.Parameters.PSObject.Properties) { $parameters[$parameter.Name] = $parameter.Value }
        $target = if ($command.IsScript) { [scriptblock]::Create($command.Text) } else { $command.Text }
        $all = if ($null -eq $results) { & $target @parameters 2>&1 } else { $results | & $target @parameters 2>&1 }
        $errors += @($all | Where-Object { $_ -is [System.Management.Automation.ErrorRecord] } | ForEach-Object { "$_" })
        $results = @($all | Where-Object { $_ -isnot [System.Management.Automation.ErrorRecord] })
    }
} catch {
    $exception = $_.Exception
    if ($exception.InnerException -is [System.Management.Automation.ParseException]) { $exception = $exception.InnerException }
    $failure = $exception.Message
    $results = @()
}
$output = foreach ($object in $results) {
    $properties = [ordered]@{}
    foreach ($property in $object.PSObject.Properties) {
        $properties[$property.Name] = if ($null -ne $property.Value) { "$($property.Value)" }
    }
    $properties
}
ConvertTo-Json -InputObject @{ Output = @($output); Errors = $errors; Failure = $failure } -Depth 3 -Compress
