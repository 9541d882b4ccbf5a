/*
 * Checks the app's plumbing: update manifests parsed from key=value text and their RSA signatures
 * verified, the single-instance handoff of command-line arguments between two starts that share a
 * directory, and the translation lookup with its Italian fallback and language-code parsing.
 */
using Xunit;
using System.Security.Cryptography;
using ZALNEVIK.Core;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Updates;

namespace ZALNEVIK.Tests.Core;

public sealed class AppPlumbingTests
{
    [Fact]
    public void An_update_manifest_is_parsed_and_its_signature_checked()
    {
        using var rsa = RSA.Create(2048);
        byte[] installer = [1, 2, 3, 4, 5];
        // RSA PKCS#1 v1.5 over SHA-256 of the installer bytes, the scheme IsSigned is expected to
        // accept.
        var sig = rsa.SignData(installer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Comment lines, CRLF endings, spaces around '=' and a key in capitals are all accepted.
        var manifest = UpdateManifest.Parse(
            $"# player\r\nversion=1.2\r\nURL = https://UPDATES.example/setup.exe\r\nsig={Convert.ToBase64String(sig)}\r\n");

        Assert.NotNull(manifest);
        // A two-part version is written out with three parts.
        Assert.Equal("1.2.0", UpdateManifest.Text(manifest.Version));
        // The public key passed as XML is used instead of the built-in one; a single changed
        // installer byte fails the check.
        Assert.True(manifest.IsSigned(installer, rsa.ToXmlString(false)));
        Assert.False(manifest.IsSigned([1, 2, 3, 4, 6], rsa.ToXmlString(false)));
        Assert.False(manifest.IsSigned(installer));   // not signed with the product's key
    }

    [Theory]
    [InlineData("version=1.2\nurl=http://updates.example/a.exe\nsig=AQID")]   // not HTTPS
    [InlineData("version=1.2\nurl=https://elsewhere.example/a.exe\nsig=AQID")] // another host
    [InlineData("version=one\nurl=https://updates.example/a.exe\nsig=AQID")]   // bad version
    [InlineData("version=1.2\nurl=https://updates.example/a.exe\nsig=***")]    // bad signature text
    [InlineData("version=1.2\nurl=https://updates.example/a.exe")]             // no signature
    public void A_bad_manifest_is_refused(string text) => Assert.Null(UpdateManifest.Parse(text));

    [Fact]
    public async Task A_second_start_hands_its_arguments_to_the_first()
    {
        var dir = Directory.CreateTempSubdirectory("zalnevik-instance-").FullName;
        using var first = new SingleInstance(dir);
        var received = new TaskCompletionSource<string[]>();
        first.Listen(args => received.TrySetResult(args));

        // The trailing separator still names the same directory, so this instance is the second.
        using (var second = new SingleInstance(dir + Path.DirectorySeparatorChar))
        {
            Assert.True(first.IsFirst);
            Assert.False(second.IsFirst);
            // True means the first instance took the arguments.
            Assert.True(second.Send(["song.kfn", "--play"]));
        }

        // The arguments arrive in order through Listen's callback, and the wait is capped at 10 s.
        Assert.Equal(new[] { "song.kfn", "--play" }, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Directory.Delete(dir);
    }

    [Fact]
    public void Sending_with_nobody_listening_gives_up()
    {
        using var alone = new SingleInstance(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        // A fresh directory has no listener, so Send gives up after 200 ms and returns false.
        Assert.False(alone.Send(["x"], timeoutMs: 200));
    }

    [Fact]
    public void A_text_without_translation_falls_back_to_the_italian_key()
        => Assert.Equal("Nessuna traduzione {0}", L.In(Lng.En, "Nessuna traduzione {0}"));

    [Theory]
    [InlineData("EN", Lng.En)]
    [InlineData("fr", Lng.Fr)]
    [InlineData("xx", Lng.It)]
    [InlineData("", Lng.It)]
    public void Language_codes_are_parsed(string code, Lng lang) => Assert.Equal(lang, L.Parse(code));
}
