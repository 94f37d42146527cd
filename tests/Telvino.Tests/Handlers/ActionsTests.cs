/*
 * Checks Actions.ChangeParameters on family documents built in memory, one test per hanger kind
 * named by the Hanger Type info parameter: a custom trapeze, a conduit trapeze and a wire basket.
 * Each test first adds the family parameters the action fills and nests families whose types it
 * picks by name. It then calls ChangeParameters with input parameters, info parameters and, in the
 * last test, a units string. Value reads the current family type's results back and shows element
 * references as "Family: Type".
 */
using Autodesk.Revit.DB;
using Telvino.Update.Plugin.Events;
using Telvino.Update.Plugin.Models;
using Xunit;

namespace Telvino.Tests.Handlers;

/// <summary>The rules Actions.ChangeParameters applies to a hanger family, per hanger type.</summary>
public class ActionsTests
{
    /// <summary>
    /// Keeps the given order, with each pair's text as the value.
    /// </summary>
    private static List<Param> Params(params (string Name, string Value)[] values)
        => values.Select(v => new Param { Name = v.Name, Value = v.Value }).ToList();

    /// <summary>
    /// A nested family in the family document with one type per name, giving the action types to
    /// choose by name.
    /// </summary>
    private static Family Nested(Document doc, string name, params string[] types)
    {
        var family = new Family(doc, name, BuiltInCategory.OST_GenericModel);
        foreach (var type in types) new FamilySymbol(family, type);
        return family;
    }

    /// <summary>Builds parameters (name, spec) in a family document.</summary>
    private static void Define(Document doc, params (string Name, ForgeTypeId Spec)[] parameters)
    {
        using var t = new Transaction(doc, "Define");
        t.Start();
        // The false argument makes each a type parameter, so Value reads it from the current type.
        foreach (var (name, spec) in parameters)
            doc.FamilyManager.AddParameter(name, GroupTypeId.Geometry, spec, false);
        t.Commit();
    }

    /// <summary>
    /// Reads the current type's value by storage type. A reference shows as "Family: Type" when it
    /// points at a family type and as null otherwise. Yes/no and integer values come back as
    /// integers, lengths as doubles in feet, and anything else as a string.
    /// </summary>
    private static object Value(Document doc, string name)
    {
        var manager = doc.FamilyManager;
        var parameter = manager.get_Parameter(name);
        return parameter.StorageType switch
        {
            StorageType.ElementId => doc.GetElement(manager.CurrentType.AsElementId(parameter)) is FamilySymbol s ? $"{s.Family.Name}: {s.Name}" : null,
            StorageType.Integer => manager.CurrentType.AsInteger(parameter),
            StorageType.Double => manager.CurrentType.AsDouble(parameter),
            _ => manager.CurrentType.AsString(parameter)
        };
    }

    /// <summary>
    /// The omitted levels: on level 2 the channel reaches 12" + 2" = 14", and on level 3 it reaches
    /// 12" + 1" = 13", both short of the 15" offset, so both are omitted. Level 1's omit flag stays
    /// unset.
    /// </summary>
    [Fact]
    public void CustomTrapeze_sets_channel_types_and_heights_rod_anchors_and_omits_rod_3_where_no_channel_reaches_it()
    {
        // No application is needed; the third argument makes this a family document.
        var doc = new Document(null, "Trapeze", true);
        var channels = new Family(doc, "Beam Loading Channel", BuiltInCategory.OST_GenericModel);
        // Three channel types with their heights in feet; P1001 is the one left unplaced.
        foreach (var (name, height) in new[] { ("P5501T", 0.125), ("P1000T-EG", 0.135), ("P1001", 0.1) })
        {
            var symbol = new FamilySymbol(channels, name);
            symbol.AddParameter("Channel Height", height);
            // Only placed channel types have their heights read.
            if (name != "P1001") new FamilyInstance(symbol, XYZ.Zero);
        }
        // Anchor types are nested in this order, so anchor index n picks the type at position n +
        // 1, and -1 picks Ceiling.
        var levels = new[] { "Ceiling", "Level 1", "Level 2", "Level 3" };
        Nested(doc, "Rod Top Anchor", levels);
        Nested(doc, "Rod Bottom Anchor", levels);
        var parameters = new List<(string, ForgeTypeId)>();
        // Five parameters per channel row for rows 1 and 2, then three per rod. The third rod
        // parameter uses the rod counter as a level number, so Rod 3 Omit Level 1 to 3 are made
        // once each.
        for (int row = 1; row <= 2; row++)
            parameters.AddRange(new[] { ($"Channel Type Row {row}", SpecTypeId.Reference), ($"T Channel Row {row}", SpecTypeId.Boolean.YesNo),
                ($"Double Channel Row {row}", SpecTypeId.Boolean.YesNo), ($"Channel Height Row {row}", SpecTypeId.Length), ($"Channel Height Ctrl {row}", SpecTypeId.Length) });
        for (int rod = 1; rod <= 3; rod++)
            parameters.AddRange(new[] { ($"Rod {rod} Top Anchor", SpecTypeId.Reference), ($"Rod {rod} Bottom Anchor", SpecTypeId.Reference), ($"Rod 3 Omit Level {rod}", SpecTypeId.Boolean.YesNo) });
        Define(doc, parameters.ToArray());

        // Rod 2 has no anchor inputs, rod 3 is switched on with a 24" tray and a 15" offset, and
        // Channel Ext_1 rows 1 to 3 give 4", 2" and 1" extensions.
        List<Param> Input(string row1Type) => Params(("Channel Type Row 1", row1Type), ("Channel Type Row 2", "P1000T-EG"), ("Rows number", "2"),
            ("Rod 1 Top Anchor", "0"), ("Rod 1 Bottom Anchor", "1"), ("Rod 3 Top Anchor", "-1"), ("Rod 3 Bottom Anchor", "2"),
            ("Rod 3", "1"), ("Cable Tray Width", "24\""), ("3rd Rod Off Center", "15"),
            ("Channel Ext_1 Row 1", "4"), ("Channel Ext_1 Row 2", "2"), ("Channel Ext_1 Row 3", "1"), ("Channel Ext_2 Row 1", "9"));
        Actions.ChangeParameters(doc, Input("P5501T"), Params(("Hanger Type", "Custom Trapeze")));

        // Row 1's height of 0.25 is twice P5501T's 0.125 because the double flag is set, while its
        // control height stays at the single 0.125.
        Assert.Equal(new object[] { "Beam Loading Channel: P5501T", 1, 1, 0.25, 0.125 },
            new[] { "Channel Type Row 1", "T Channel Row 1", "Double Channel Row 1", "Channel Height Row 1", "Channel Height Ctrl 1" }.Select(n => Value(doc, n)));
        // Row 2 is a single P1000T-EG, so both heights are its 0.135.
        Assert.Equal(new object[] { "Beam Loading Channel: P1000T-EG", 1, 0, 0.135, 0.135 },
            new[] { "Channel Type Row 2", "T Channel Row 2", "Double Channel Row 2", "Channel Height Row 2", "Channel Height Ctrl 2" }.Select(n => Value(doc, n)));
        // Anchor n is "Level n+1"; a rod without anchors runs from the ceiling to level 1.
        Assert.Equal(new object[] { "Rod Top Anchor: Level 1", "Rod Bottom Anchor: Level 2", "Rod Top Anchor: Ceiling", "Rod Bottom Anchor: Level 1", "Rod Top Anchor: Ceiling", "Rod Bottom Anchor: Level 3" },
            new[] { 1, 2, 3 }.SelectMany(rod => new[] { $"Rod {rod} Top Anchor", $"Rod {rod} Bottom Anchor" }).Select(n => Value(doc, n)));
        // Rod 3 sits 15" off centre on a 24" tray: only level 1's channel (12" + 4") reaches it.
        Assert.Equal(new object[] { null, 1, 1 }, new[] { 1, 2, 3 }.Select(l => Value(doc, $"Rod 3 Omit Level {l}")));

        // P9999 is not among the nested channel types, so the call is expected to throw exactly
        // Exception, which Assert.Throws requires, with the missing name in the message.
        var error = Assert.Throws<Exception>(() => Actions.ChangeParameters(doc, Input("P9999"), Params(("Hanger Type", "Custom Trapeze"))));
        Assert.Contains("P9999", error.Message);
    }

    [Fact]
    public void ConduitTrapeze_picks_the_support_for_the_conduit_size_and_length_the_nut_for_the_rod_and_the_rod_count()
    {
        var doc = new Document(null, "Conduit Trapeze", true);
        Nested(doc, "Conduit_Trapeze_Support_2_conduit_PG", "12\"", "24\"");
        Nested(doc, "Conduit_Trapeze_Support_4_conduit_PG", "24\"");
        Nested(doc, "Hex_Nut", "P1064 - Rod Dia 1/2\"", "P2471 - Rod Dia 3/4\"");
        Define(doc, ("Nominal Length", SpecTypeId.Length), ("Support", SpecTypeId.Reference), ("Rod Diameter", SpecTypeId.Length),
            ("Number of Rods", SpecTypeId.Int), ("Fitting", SpecTypeId.Reference));

        // Conduit size 1.5 with length 24 is expected to choose the 2-conduit support's 24" type
        // over the 4-conduit family's. Rod diameter 0.5 should pick the 1/2" nut, and Rod Count
        // should land in Number of Rods.
        Actions.ChangeParameters(doc, Params(("Conduit Size", "1.5"), ("Nominal Length", "24"), ("Rod Diameter", "0.5"), ("Rod Count", "2"), ("Lower Fittings", "Hex Nut")),
            Params(("Hanger Type", "Conduit Trapeze")));

        Assert.Equal(new object[] { 24.0, "Conduit_Trapeze_Support_2_conduit_PG: 24\"", 0.5, 2, "Hex_Nut: P1064 - Rod Dia 1/2\"" },
            new[] { "Nominal Length", "Support", "Rod Diameter", "Number of Rods", "Fitting" }.Select(n => Value(doc, n)));
    }

    [Fact]
    public void Other_hangers_switch_to_the_channel_type_integers_fall_back_to_plain_numbers_and_info_parameters_are_added_once()
    {
        // A basket family with types WB-12 and WB-18.
        var doc = new Document(null, "Basket", true);
        Define(doc, ("Show Rungs", SpecTypeId.Boolean.YesNo), ("Width", SpecTypeId.Length));
        using (var t = new Transaction(doc, "Types"))
        {
            t.Start();
            doc.FamilyManager.RenameCurrentType("WB-12");
            doc.FamilyManager.NewType("WB-18");
            // The first type, WB-12, is current again, so a switch to WB-18 can only come from the
            // action.
            doc.FamilyManager.CurrentType = doc.FamilyManager.Types.First();
            t.Commit();
        }

        List<Param> Info() => Params(("Hanger Type", "Standard Wire Basket"));
        // Channel Type selects the current type, Show Rungs "1" is set as an integer, Width 1'
        // becomes a length of 1.0 ft, and the units argument fills Creation Units.
        Actions.ChangeParameters(doc, Params(("Channel Type", "WB-18"), ("Show Rungs", "1"), ("Width", "1'")), Info(), "IMPERIAL");
        Assert.Equal("WB-18", doc.FamilyManager.CurrentType.Name);
        Assert.Equal(new object[] { 1, 1.0, "Standard Wire Basket", "IMPERIAL" },
            new[] { "Show Rungs", "Width", "Hanger Type", "Creation Units" }.Select(n => Value(doc, n)));

        // A second run keeps the first values of the information parameters.
        Actions.ChangeParameters(doc, Params(("Channel Type", "WB-18")), Info(), "METRIC");
        // METRIC on the second run does not replace IMPERIAL.
        Assert.Equal("IMPERIAL", Value(doc, "Creation Units"));
        // The information parameter is not added a second time.
        Assert.Single(doc.FamilyManager.GetParameters(), p => p.Definition.Name == "Creation Units");

        // Neither a value string nor an integer: that parameter stays, the rest of the change is kept.
        Actions.ChangeParameters(doc, Params(("Channel Type", "WB-12"), ("Show Rungs", "yes")), Info());
        // The switch to WB-12 still applies, while Show Rungs, never set on WB-12, stays null.
        Assert.Equal(("WB-12", (object)null), (doc.FamilyManager.CurrentType.Name, Value(doc, "Show Rungs")));
    }
}
