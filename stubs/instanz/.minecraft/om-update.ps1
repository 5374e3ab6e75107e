# Stand-in für das Update-Skript des DradeLor-Modpacks, das Prism vor jedem Start aufruft; hier ohne Mods
Write-Host "DradeLor-Modpack ($($args[0])) ist aktuell."
