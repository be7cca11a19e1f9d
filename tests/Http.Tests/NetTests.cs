/*
 * Exercises how NetUriQuery parses and rewrites query strings, and how NetUri edits its query and
 * path, all checked through string conversion.
 */
using Platform.Uri;

namespace Http.Tests;

public class NetTests
{
    [Fact]
    public void Query_parameter_list_decodes_flags_values_and_their_parameters()
    {
        // The semicolon parts after b's value are parameters of b, not query entries, so the four
        // entries are a, flag, b and A.
        var query = (NetUriQuery)"?a=1&flag&b=x%20y;filter=f;expand=e1;expand=e2&A=2";
        Assert.Equal(4, query.Count);
        Assert.Equal("1", query["a"]);
        // A flag with no value reads as a single NUL character. This keeps it apart from null,
        // which means the key is missing.
        Assert.Equal("\0", query["flag"]);
        Assert.True(query.GetFlag("FLAG"));
        Assert.Null(query["missing"]);
        Assert.Equal("none", query["missing", "none"]);
        var b = query.GetParameter("b");
        Assert.Equal("x y", b.Value);
        Assert.Equal("f", b.Parameters["filter"]);
        Assert.Equal(new[] { "e1", "e2" }, b.Parameters.Where(p => p.Name == "expand").Select(p => p.Value));

        query.Remove("a");
        query.SetFlag("flag", false);
        query["c"] = "d&e";
        // Removing a also drops A=2 from the output, the cleared flag disappears, and the
        // ampersand inside the new value is percent-encoded.
        Assert.Equal("b=x%20y;filter=f;expand=e1;expand=e2&c=d%26e", query.ToString());
    }

    [Fact]
    public void Uri_takes_a_new_query_and_path_segments()
    {
        var url = (NetUri)"http://127.0.0.1:1/http/sendmsg?old=1#top";
        url.Query = new NetUriQuery();
        url.Query["to"] = "+31 6";
        url.Query["text"] = "hi there";
        // The fragment survives the query replacement, and the plus sign and spaces in the values
        // are percent-encoded.
        Assert.Equal("http://127.0.0.1:1/http/sendmsg?to=%2B31%206&text=hi%20there#top", url.ToString());

        NetUri diagram = "https://127.0.0.1/diagram/";
        Assert.Equal("https://127.0.0.1/diagram/", diagram.ToString());
        diagram.Path.Add("plain;dir:TB");
        diagram.Path.Add((NetUriPathSegment)"[A]->[B]");
        // Segments added as strings or as NetUriPathSegment keep their semicolons, colons,
        // brackets and > without escaping.
        Assert.Equal("https://127.0.0.1/diagram/plain;dir:TB/[A]->[B]", diagram.ToString());
    }
}
