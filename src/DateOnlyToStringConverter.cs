/*
 * EF Core value converter that stores a nullable DateOnly as a "yyyy-MM-dd" string and parses it
 * back, with null or empty mapping to null.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Oblalix.Web.Foundation;

public class DateOnlyToStringConverter : ValueConverter<DateOnly?, string?>
{
    public DateOnlyToStringConverter()
        : base(
            v => v.HasValue ? v.Value.ToString("yyyy-MM-dd") : null,
            v => string.IsNullOrEmpty(v) ? null : DateOnly.Parse(v))
    {
    }
}
