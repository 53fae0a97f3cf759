/*
 * Covers the SM3 and SM4 security parts. These are the PBKDF2-SM3 derivation against a fixed
 * answer, and Sm3PasswordHasher's stored format, parsing and verification results. Also covered
 * are the module's SM4 string encryption with its v1: format, and the value converters and
 * DecryptObject that apply it to [Encryption] properties. Tests that encrypt start the test app,
 * because the service and converter delegates come from the module; the hasher and the date
 * converter are built directly.
 */
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblalix.Net.Security;
using Oblalix.Web.Foundation.Security;
using Volo.Abp.Security.Encryption;
using static Microsoft.AspNetCore.Identity.PasswordVerificationResult;

namespace Oblalix.Web.Foundation.Tests;

public class SecurityTests
{
    /// <summary>
    /// Phone gets real ciphertext and Plain holds unencrypted text. Broken holds a v1: value that
    /// is not valid ciphertext, and Other is encrypted but unmarked, so DecryptObject must leave it
    /// as it is.
    /// </summary>
    public class SecDto
    {
        [Encryption] public string? Phone { get; set; }
        [Encryption] public string? Plain { get; set; }
        [Encryption] public string? Broken { get; set; }
        public string? Other { get; set; }
    }

    // PBKDF2-HMAC-SM3 of "secret", 10 iterations, computed with OpenSSL: 16-byte salt/32-byte hash, 8-byte salt/20-byte hash.
    const string Stored = "$pbkdf2-sm3$v=1$i=10$AAECAwQFBgcICQoLDA0ODw$tc3VVtyPnfMeWO65p681GkuHSpGlRcNC3XaeDcNo6sA";
    const string StoredSmall = "$pbkdf2-sm3$v=1$i=10$ZGVmZ2hpams$JMkw2IqeW22hC9IBG70hzGgwnrw";
    const string Phone = "张三13800000000";

    /// <summary>
    /// Builds the hasher from options without DI; iterations is the count new hashes use and the
    /// level below which verification asks for a rehash.
    /// </summary>
    static Sm3PasswordHasher<SecDto> Hasher(int iterations) =>
        new(Options.Create(new Sm3PasswordHasherOptions { Iterations = iterations }));

    [Fact]
    public void Pbkdf2Sm3_matches_known_answer()
    {
        var key = Pbkdf2Sm3.DeriveKey("P@ssw0rd", Encoding.ASCII.GetBytes("0123456789abcdef"), 1000, 32);
        Assert.Equal("9058d58034fcfdc43eb2d1464568a01cb8117ff69c4307c096805f117f541e72", Convert.ToHexStringLower(key));
    }

    [Fact]
    public async Task Sm4_service_from_module_encrypts_to_v1_and_back()
    {
        using var app = await TestApp.StartAsync();
        var svc = app.ServiceProvider.GetRequiredService<IStringEncryptionService>();
        Assert.IsType<Sm4StringEncryptionService>(svc);

        var cipher = svc.Encrypt(Phone);
        Assert.StartsWith("v1:", cipher);
        // Two encryptions of the same text differ, so the ciphertext is not deterministic, yet
        // each decrypts.
        Assert.NotEqual(cipher, svc.Encrypt(Phone));
        Assert.Equal(Phone, svc.Decrypt(cipher));
    }

    [Fact]
    public async Task Sm4_passes_plain_and_empty_through_round_trips_bytes_and_needs_the_pass_phrase()
    {
        using var app = await TestApp.StartAsync();
        var svc = (Sm4StringEncryptionService)app.ServiceProvider.GetRequiredService<IStringEncryptionService>();

        // Decrypt returns text without the v1: prefix unchanged; null stays null and empty stays
        // empty in both directions.
        Assert.Equal("13800000000", svc.Decrypt("13800000000"));
        Assert.Null(svc.Encrypt((string)null!));
        Assert.Null(svc.Decrypt((string)null!));
        Assert.Equal("", svc.Encrypt(""));
        Assert.Equal("", svc.Decrypt(""));

        var block = Encoding.ASCII.GetBytes("0123456789abcdef");
        var packed = svc.Encrypt(block);
        // A 16-byte input packs to 48 bytes, 32 more than the input, and decrypts back. Empty
        // input gives empty output, and Decrypt returns a byte array not in packed form as the
        // same instance.
        Assert.Equal(48, packed.Length);
        Assert.Equal(block, svc.Decrypt(packed));
        Assert.Empty(svc.Encrypt(Array.Empty<byte>()));
        Assert.Null(svc.Decrypt((byte[]?)null));
        Assert.Same(block, svc.Decrypt(block));

        // A custom pass phrase must also be given to Decrypt; with the default phrase the call
        // either throws or yields different text, and both count as a pass here.
        var other = svc.Encrypt(Phone, "another pass phrase");
        Assert.Equal(Phone, svc.Decrypt(other, "another pass phrase"));
        string? wrong;
        try { wrong = svc.Decrypt(other); } catch (Exception) { wrong = null; }
        Assert.NotEqual(Phone, wrong);
    }

    [Fact]
    public void AddOblalixSm3PasswordHasher_binds_iterations_and_hashes_in_format()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["PasswordHashing:Iterations"] = "10" })
            .Build();
        using var provider = new ServiceCollection().AddOblalixSm3PasswordHasher<SecDto>(configuration).BuildServiceProvider();
        var hasher = provider.CreateScope().ServiceProvider.GetRequiredService<IPasswordHasher<SecDto>>();

        var hash = hasher.HashPassword(null!, "secret");
        // Salt and hash are unpadded Base64, 22 characters for 16 bytes and 43 for 32, and i=
        // comes from the bound configuration. Two hashes of the same password differ, so the salt
        // changes per call.
        Assert.Matches(@"^\$pbkdf2-sm3\$v=1\$i=10\$[A-Za-z0-9+/]{22}\$[A-Za-z0-9+/]{43}$", hash);
        Assert.NotEqual(hash, hasher.HashPassword(null!, "secret"));
        Assert.Equal(Success, hasher.VerifyHashedPassword(null!, hash, "secret"));
    }

    /// <summary>
    /// Verification takes salt and hash lengths from the stored value, so the short 8/20-byte form
    /// also succeeds. A stored count below the configured one yields SuccessRehashNeeded. Values in
    /// another format, blank values and a null password fail instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(Stored, "secret", 10, Success)]
    [InlineData(StoredSmall, "secret", 10, Success)]
    [InlineData(Stored, "Secret", 10, Failed)]
    [InlineData(Stored, null, 10, Failed)]
    [InlineData(Stored, "secret", 20, SuccessRehashNeeded)]
    [InlineData("AQAAAAIAAYagAAAAEHNlY3JldA==", "secret", 10, Failed)]
    [InlineData("  ", "secret", 10, Failed)]
    public void VerifyHashedPassword_results(string stored, string? password, int iterations, PasswordVerificationResult expected) =>
        Assert.Equal(expected, Hasher(iterations).VerifyHashedPassword(null!, stored, password!));

    /// <summary>
    /// IsSm3PasswordHash checks only the $pbkdf2-sm3$ prefix. TryParse also needs v=1, a positive
    /// integer count, non-empty Base64 salt and hash of valid length, and exactly these fields with
    /// nothing trailing. Tiny values such as AA and AAA still parse.
    /// </summary>
    [Theory]
    [InlineData(Stored, true, true)]
    [InlineData("$pbkdf2-sm3$v=1$i=7$AA$AAA", true, true)]
    [InlineData("$pbkdf2-sm3$v=2$i=10$AAAA$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=0$AAAA$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=x$AAAA$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=10$AAAAA$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=10$@@@@$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=10$$AAAA", true, false)]
    [InlineData("$pbkdf2-sm3$v=1$i=10$AAAA$AAAA$", true, false)]
    [InlineData("$pbkdf2-sha256$v=1$i=10$AAAA$AAAA", false, false)]
    [InlineData("x$pbkdf2-sm3$v=1$i=10$AAAA$AAAA", false, false)]
    public void IsSm3PasswordHash_and_TryParse(string? value, bool isSm3, bool parses)
    {
        Assert.Equal(isSm3, Sm3PasswordHasher<SecDto>.IsSm3PasswordHash(value));
        Assert.Equal(parses, Sm3PasswordHasher<SecDto>.TryParse(value, out var iterations, out var salt, out var hash));
        // Stored parses to 10 iterations, a 16-byte salt and a 32-byte hash.
        if (value == Stored)
            Assert.Equal((10, 16, 32), (iterations, salt.Length, hash.Length));
    }

    [Fact]
    public async Task EncryptionConverter_round_trips_through_module_delegates()
    {
        // The converter calls the static delegates set at module startup, so the app must be
        // running although it is not otherwise used.
        using var app = await TestApp.StartAsync();
        var converter = new EncryptionConverter();
        var toProvider = converter.ConvertToProviderExpression.Compile();
        var fromProvider = converter.ConvertFromProviderExpression.Compile();

        var stored = toProvider(Phone);
        Assert.StartsWith("v1:", stored);
        Assert.Equal(Phone, fromProvider(stored));
        // Empty text is stored as empty, not encrypted.
        Assert.Equal("", toProvider(""));
    }

    [Fact]
    public void DateOnlyToStringConverter_maps_dates_and_nulls()
    {
        var converter = new DateOnlyToStringConverter();
        var toProvider = converter.ConvertToProviderExpression.Compile();
        var fromProvider = converter.ConvertFromProviderExpression.Compile();

        // Dates are stored as yyyy-MM-dd; null maps to null in both directions, and an empty
        // stored string reads back as null.
        Assert.Equal("2024-02-29", toProvider(new DateOnly(2024, 2, 29)));
        Assert.Null(toProvider(null));
        Assert.Equal(new DateOnly(2024, 2, 29), fromProvider("2024-02-29"));
        Assert.Null(fromProvider(null));
        Assert.Null(fromProvider(""));
    }

    [Fact]
    public async Task DecryptObject_decrypts_marked_properties_of_one_object_and_lists()
    {
        using var app = await TestApp.StartAsync();
        var svc = app.ServiceProvider.GetRequiredService<IStringEncryptionService>();
        var assistant = app.ServiceProvider.GetRequiredService<IAppAssistant>();
        // Each call builds fresh ciphertext, so every object starts encrypted.
        SecDto Make() => new() { Phone = svc.Encrypt(Phone), Plain = "13800000000", Broken = "v1:@@@", Other = svc.Encrypt(Phone) };

        var one = Make();
        var other = one.Other;
        // DecryptObject works in place and returns the same object, changing only marked
        // properties. Plain text and the invalid v1: value are left as they were without an
        // exception, and the unmarked Other keeps its ciphertext.
        Assert.Same(one, assistant.DecryptObject(one));
        Assert.Equal((Phone, "13800000000", "v1:@@@", other), (one.Phone, one.Plain, one.Broken, one.Other));

        // A list is decrypted element by element and the same list is returned.
        var list = new List<SecDto> { Make(), Make() };
        Assert.Same(list, assistant.DecryptObject(list));
        Assert.All(list, d => Assert.Equal(Phone, d.Phone));

        // An empty list yields a different empty result, and a null list yields an empty one
        // rather than null.
        var empty = new List<SecDto>();
        var result = assistant.DecryptObject(empty);
        Assert.Empty(result);
        Assert.NotSame(empty, result);
        Assert.Empty(assistant.DecryptObject((List<SecDto>)null!));
    }
}
