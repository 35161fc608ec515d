namespace Selmelia.Tests.Services;

/// <summary>
/// A temp user profile for the service tests and the CLI processes they start: the services keep
/// their files under LocalApplicationData, which .NET reads from XDG_DATA_HOME on Linux. Some
/// services fix that path on first use, so one profile serves the whole collection.
/// </summary>
public sealed class TempProfile : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempProfile()
    {
        Root = Directory.CreateTempSubdirectory("selmelia-services-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Root { get; }

    public string AppData => Path.Combine(Root, "Selmelia");

    public string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, "work", Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

[CollectionDefinition(Name)]
public sealed class ServicesCollection : ICollectionFixture<TempProfile>
{
    public const string Name = "Services";
}
