/*
 * Covers the shader side of the visuals where neither Metal nor the DXC compiler is present. A
 * translation is cached as a file named by the source hash plus ".metal", and its text carries
 * that hash as a stamp. A stamp that matches is returned without compiling. A stamp that does not
 * match forces a translation, which here fails with DllNotFoundException. RemoveUnused deletes
 * cache files that this cache was not asked for.
 */
using Lucent.Mac.Visuals;
using Xunit;

namespace Lucent.Tests.Visuals;

/// <summary>
/// The shader side of the visuals on a machine with no Metal device and no shader compilers: the
/// translation cache and the no-Metal answers.
/// </summary>
public class ShaderTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance keeps cache files from leaking between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-shaders").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void NoMetalDeviceMeansNoDevice()
    {
        Assert.Null(MetalSupport.TryCreateDevice());
    }

    [Fact]
    public void CachedTranslationIsReadBackWhenItsStampMatches()
    {
        const string hlsl = "float4 PSMain() : SV_Target { return 1; }";
        var cache = new ShaderCache(_folder);
        string hash = MetalTranslation.SourceHash(hlsl, "PSMain");
        // The stamp is the hash of this same HLSL and entry point, so GetOrTranslate must return
        // the file's text unchanged.
        string metal = MetalTranslation.WithSourceHash("fragment float4 preset_fragment() { return 1; }", hash);
        File.WriteAllText(Path.Combine(_folder, hash + ".metal"), metal);

        Assert.Equal(metal, cache.GetOrTranslate(hlsl, "PSMain", "Mine.hlsl"));
    }

    [Fact]
    public void StaleTranslationIsTranslatedAgainAndTheMissingCompilerSaysSo()
    {
        const string hlsl = "float4 PSMain() : SV_Target { return 0.5; }";
        var cache = new ShaderCache(_folder);
        string hash = MetalTranslation.SourceHash(hlsl, "PSMain");
        // Stamped for other source, so it doesn't count.
        File.WriteAllText(Path.Combine(_folder, hash + ".metal"),
            MetalTranslation.WithSourceHash("// old", MetalTranslation.SourceHash("other", "PSMain")));

        // Confirms DXC is absent, so the translation path taken really is the failing one.
        Assert.False(DxcCompiler.IsAvailable);
        var error = Assert.Throws<DllNotFoundException>(() => cache.GetOrTranslate(hlsl, "PSMain", "Mine.hlsl"));
        Assert.Contains(DxcCompiler.LibraryName, error.Message);
    }

    [Fact]
    public void UnusedTranslationsAreRemovedAndUsedOnesKept()
    {
        const string hlsl = "float4 PSMain() : SV_Target { return 0; }";
        var cache = new ShaderCache(_folder);
        string hash = MetalTranslation.SourceHash(hlsl, "PSMain");
        string used = Path.Combine(_folder, hash + ".metal");
        // This name is not the hash of any source looked up through this cache.
        string orphan = Path.Combine(_folder, "0123.metal");
        File.WriteAllText(used, MetalTranslation.WithSourceHash("// kept", hash));
        File.WriteAllText(orphan, "// left over");

        // The lookup marks the stamped file as used, so RemoveUnused keeps it and deletes the
        // other file.
        cache.GetOrTranslate(hlsl, "PSMain", "Mine.hlsl");
        cache.RemoveUnused();

        Assert.True(File.Exists(used));
        Assert.False(File.Exists(orphan));
    }

    [Fact]
    public void SourceHashIgnoresLineEndingsButNotTheEntryPoint()
    {
        Assert.Equal(MetalTranslation.SourceHash("a\r\nb", "PSMain"), MetalTranslation.SourceHash("a\nb", "PSMain"));
        Assert.NotEqual(MetalTranslation.SourceHash("a\nb", "PSMain"), MetalTranslation.SourceHash("a\nb", "VSMain"));
        // Text without a stamp yields null rather than a hash.
        Assert.Null(MetalTranslation.ReadSourceHash("fragment float4 f();"));
    }
}
