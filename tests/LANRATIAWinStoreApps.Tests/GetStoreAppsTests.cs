using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// Runs the program's own Main, built for net10.0 on the Windows stand-in, against a data file
// written for each test.
public class GetStoreAppsTests
{
    const string User1 = "S-1-5-21-100-200-300-1001";
    const string User2 = "S-1-5-21-100-200-300-1002";
    const string AppKeys = "_Classes\\Extensions\\ContractId\\Windows.Launch\\PackageId\\";

    static object Pkg(string fullName, string version = "1.2.3.4", string location = "C:\\Apps\\x") =>
        new { fullName, version, installLocation = location };

    static (int code, string output) Run(object packages, Dictionary<string, Dictionary<string, string>> registry, params string[] args)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            userSubkeys = new[] { ".DEFAULT", "S-1-5-18", User1, User1 + "_Classes", User2, User2 + "_Classes" },
            packages,
            registry
        }));
        Environment.SetEnvironmentVariable("WINSTOREAPPS_DATA", path);
        var writer = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(writer);
        try
        {
            int code = LANRATIAWinStoreApps.Main(args);
            return (code, writer.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            File.Delete(path);
        }
    }

    static Dictionary<string, string> App(string displayName, string vendor) =>
        new Dictionary<string, string> { ["DisplayName"] = displayName, ["Vendor"] = vendor };

    static Dictionary<string, Dictionary<string, string>> Keys(params (string fullName, Dictionary<string, string> values)[] apps) =>
        apps.ToDictionary(a => User1 + AppKeys + a.fullName + "\\ActivatableClassId\\App", a => a.values);

    static JsonElement[] Apps(string output)
    {
        Assert.EndsWith("}\0" + Environment.NewLine, output);
        return JsonDocument.Parse(output.TrimEnd().TrimEnd('\0')).RootElement.GetProperty("STOREAPPS").EnumerateArray().ToArray();
    }

    [Fact]
    public void GetStoreApps_lists_each_users_packages_once()
    {
        const string calc = "Microsoft.WindowsCalculator_11.2.0.0_x64__8wekyb3d8bbwe";
        const string notes = "Contoso.Notes_1.0.7.0_neutral__abc";
        const string paint = "Microsoft.Paint_11.1.0.0_x64__8wekyb3d8bbwe";
        var packages = new Dictionary<string, object[]>
        {
            [User1] = new[] { Pkg(calc, "11.2.0.0", "C:\\Apps\\Calc"), Pkg(notes, "1.0.7.0") },
            [User2] = new[] { Pkg(calc, "11.2.0.0", "C:\\Apps\\Calc"), Pkg(paint, "11.1.0.0") },
        };
        var (code, output) = Run(packages, Keys(
            (calc, App("Calculator", "Microsoft Corporation")),
            (notes, App("Notes", "Contoso Ltd.")),
            (paint, App("Paint", "Microsoft Corporation"))), "GetStoreApps");

        Assert.Equal(0, code);
        var apps = Apps(output);
        Assert.Equal(new[] { calc, notes, paint }, apps.Select(a => a.GetProperty("uniqueIdentifier").GetString()));
        var first = apps[0];
        Assert.Equal("Calculator", first.GetProperty("softwareName").GetString());
        Assert.Equal(1, first.GetProperty("status").GetInt32());
        Assert.Equal(2, first.GetProperty("source").GetInt32());
        Assert.Equal("11.2.0.0", first.GetProperty("versionName").GetString());
        Assert.Equal("11.2.0.0", first.GetProperty("versionCode").GetString());
        Assert.Equal("X64", first.GetProperty("virtualSpace").GetString());
        Assert.Equal("--", first.GetProperty("uninstallString").GetString());
        Assert.Equal("C:\\Apps\\Calc", first.GetProperty("softwareLocation").GetString());
        Assert.Equal("Microsoft Corporation", first.GetProperty("manufacturerName").GetString());
    }

    [Theory]
    [InlineData("Microsoft.Windows.Photos_2024.1.0.0_x64__8wekyb3d8bbwe", "Photos")]
    [InlineData("Microsoft.ZuneMusic_11.1.0.0_x64__8wekyb3d8bbwe", "ZuneMusic")]
    [InlineData("Contoso.App_1.0.0.0_x64__abc", "Contoso.App")]
    public void Display_name_falls_back_to_the_full_name(string fullName, string expected)
    {
        var packages = new Dictionary<string, object[]> { [User1] = new[] { Pkg(fullName) } };
        var (_, output) = Run(packages, Keys((fullName, App("@{" + fullName + "?ms-resource://x/AppName}", "Vendor"))), "GetStoreApps");

        Assert.Equal(expected, Apps(output).Single().GetProperty("softwareName").GetString());
    }

    [Fact]
    public void Package_without_a_registered_app_is_left_out_and_x86_is_read_from_the_full_name()
    {
        const string listed = "Contoso.Tool_2.0.0.0_x86__abc";
        var packages = new Dictionary<string, object[]> { [User1] = new[] { Pkg(listed), Pkg("Contoso.Hidden_1.0.0.0_x64__abc") } };
        var (_, output) = Run(packages, Keys((listed, App("Tool", "Contoso"))), "GetStoreApps");

        var app = Apps(output).Single();
        Assert.Equal(listed, app.GetProperty("uniqueIdentifier").GetString());
        Assert.Equal("X86", app.GetProperty("virtualSpace").GetString());
    }

    [Fact]
    public void Backslash_and_quote_in_a_value_are_escaped()
    {
        const string fullName = "Contoso.Quote_1.0.0.0_x64__abc";
        var packages = new Dictionary<string, object[]> { [User1] = new[] { Pkg(fullName, location: "D:\\Apps\\Quote") } };
        var (_, output) = Run(packages, Keys((fullName, App("Say \"hi\"", "Contoso"))), "GetStoreApps");

        Assert.Contains("\"softwareName\":\"Say \\\"hi\\\"\"", output);
        var app = Apps(output).Single();
        Assert.Equal("Say \"hi\"", app.GetProperty("softwareName").GetString());
        Assert.Equal("D:\\Apps\\Quote", app.GetProperty("softwareLocation").GetString());
    }

    [Fact]
    public void No_packages_give_an_empty_list()
    {
        var (code, output) = Run(new Dictionary<string, object[]>(), Keys(), "GetStoreApps");

        Assert.Equal(0, code);
        Assert.Equal("{\"STOREAPPS\":[]}\0" + Environment.NewLine, output);
    }

    [Fact]
    public void No_argument_prints_nothing()
    {
        var packages = new Dictionary<string, object[]> { [User1] = new[] { Pkg("Contoso.App_1.0.0.0_x64__abc") } };
        var (code, output) = Run(packages, Keys(), new string[0]);

        Assert.Equal(0, code);
        Assert.Equal("", output);
    }
}
