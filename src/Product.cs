/// <summary>
/// Compile-time product identity and demo flag used for the title, folders and config.
/// </summary>
internal static class Product
{
    public const string Id = "rezerwacje";
    public const string Name = "Rezerwacje";
    public const bool Demo = true;
}
