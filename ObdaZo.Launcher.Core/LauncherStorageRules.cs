namespace ObdaZo.Launcher.Core;

public static class LauncherStorageRules
{
    /// <summary>Возвращает каталог состояния лаунчера для обычного exe и packaged MSIX-приложения.</summary>
    public static string Resolve(string localApplicationData, string? packageFamilyName)
    {
        // An empty base path would yield a relative directory, so it is rejected up front.
        if (string.IsNullOrWhiteSpace(localApplicationData))
            throw new ArgumentException("Local application data path is required.", nameof(localApplicationData));

        // Для MSIX-пакета состояние хранится в LocalState семейства пакета.
        return string.IsNullOrWhiteSpace(packageFamilyName)
            ? Path.Combine(localApplicationData, "ObdaZo", "PlayerLauncher")
            : Path.Combine(localApplicationData, "Packages", packageFamilyName, "LocalState", "ObdaZo", "PlayerLauncher");
    }
}
