/*
 * EF Core string converter whose lambdas read the static EncryptFunc and DecryptFunc on each
 * conversion, so both must be assigned before the first read or write.
 */
namespace Oblalix.Web.Foundation;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

public class EncryptionConverter : ValueConverter<string, string>
{
    public static Func<string, string>? EncryptFunc { get; set; }
    public static Func<string, string>? DecryptFunc { get; set; }

    public EncryptionConverter()
        : base(v => EncryptFunc!(v), v => DecryptFunc!(v))
    {
    }
} 
