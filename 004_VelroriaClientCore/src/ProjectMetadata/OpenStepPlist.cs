namespace Velroria.ProjectMetadata;

using System.Text;
using Claunia.PropertyList;

/// <summary>
/// A parsed plist value: a dictionary, an array or a string leaf. Numbers and data read as the text
/// the file wrote, which is how <c>project.pbxproj</c> means them.
/// </summary>
public abstract class PlistValue
{
    public virtual Dict? AsDict() => null;
    public virtual Array? AsArray() => null;
    public virtual string? AsString() => null;

    public sealed class Dict(IReadOnlyDictionary<string, PlistValue> entries) : PlistValue
    {
        public IReadOnlyDictionary<string, PlistValue> Entries { get; } = entries;
        public override Dict AsDict() => this;
    }

    public sealed class Array(IReadOnlyList<PlistValue> items) : PlistValue
    {
        public IReadOnlyList<PlistValue> Items { get; } = items;
        public override Array AsArray() => this;
    }

    public sealed class Str(string value) : PlistValue
    {
        public string Value { get; } = value;
        public override string AsString() => Value;
    }
}

/// <summary>
/// The old-style (OpenStep) plist Xcode writes as <c>project.pbxproj</c>: <c>{ key = value; }</c>,
/// <c>( a, b, )</c>, quoted and bare strings, comments. The parsing itself is plist-cil's.
/// </summary>
public static class OpenStepPlist
{
    public static PlistValue Parse(string text)
    {
        NSObject root;
        try
        {
            root = ASCIIPropertyListParser.Parse(Encoding.UTF8.GetBytes(text));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            throw new XcodeProjectReaderException("project.pbxproj could not be parsed: " + ex.Message);
        }
        return From(root);
    }

    private static PlistValue From(NSObject value) => value switch
    {
        NSDictionary d => new PlistValue.Dict(d.ToDictionary(e => e.Key, e => From(e.Value))),
        NSArray a => new PlistValue.Array(a.Select(From).ToList()),
        NSString s => new PlistValue.Str(s.Content),
        NSData data => new PlistValue.Str("<" + Convert.ToHexString(data.Bytes).ToLowerInvariant() + ">"),
        _ => new PlistValue.Str(value.ToString() ?? ""),
    };
}
