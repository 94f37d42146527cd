/*
 * Applies named input values to a Revit family document inside one transaction, then records some
 * of them as new text parameters. ChangeParameters reads the "Hanger Type" entry from
 * infoParameters and branches on it. A custom trapeze gets per-row channel types, channel heights
 * and anchors for three rods. A conduit trapeze gets its support and fitting types chosen from
 * sizes. Any other hanger type switches the current family type by name. The remaining inputs are
 * then written generically by display string with an integer fallback, and for a custom trapeze
 * the third rod's omitted levels are set last from the anchor rows gathered earlier.
 * RenameCurrentType and CleanFamily work separately, in their own transaction or through
 * FamilyCleaner.
 */
using Telvino.Update.Plugin.Models;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Telvino.Update.Plugin.Events
{
    /// <summary>
    /// Provides methods for generation.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Changes the parameters of the family document.
        /// </summary>
        /// <param name="familyDoc">The family document.</param>
        /// <param name="parameters">The parameters to be changed.</param>
        public static void ChangeParameters(Document familyDoc, List<Param> parameters, List<Param> infoParameters, string units = "IMPERIAL")
        {
            // Every edit below runs in this single transaction and nothing reaches the document
            // until Commit. An exception that escapes before Commit, such as the one
            // SetCustomTrapezeChannelTypeParameters throws, leaves the using block with the
            // transaction uncommitted, so it is rolled back on disposal.
            using (Transaction t = new Transaction(familyDoc, "Change parameters"))
            {
                t.Start();

                //Disable warning popups for this transaction
                var failureHandlingOptions = t.GetFailureHandlingOptions();

                // The preprocessor is attached and the options are handed back to the transaction
                // before any value is set, so failures raised by the edits below go through
                // SupressWarnings.
                SupressWarnings failureWarningSupressor = new SupressWarnings();
                failureHandlingOptions.SetFailuresPreprocessor(failureWarningSupressor);
                t.SetFailureHandlingOptions(failureHandlingOptions);


                Console.WriteLine("Setting Channel Type");
                // The hanger type comes from infoParameters, not parameters, and is compared by
                // exact text to choose one of the three branches below.
                var hangerType = infoParameters.FirstOrDefault(p => p.Name == "Hanger Type").Value;
                // Filled only in the custom trapeze branch, keyed by rod number 1 to 3. Each value
                // holds the shifted Top and Bottom row indices, and entry 3 is read again after
                // the generic loop.
                var rodsAnchorIndices = new Dictionary<int, Dictionary<string, int>>();

                if (hangerType == "Custom Trapeze")
                {
                    SetCustomTrapezeChannelTypeParameters(familyDoc, parameters);
                    SetCustomTrapezeChannelHeights(familyDoc, parameters);

                    // Rods 1, 2 and 3 each get their top and bottom anchor types set here, and the
                    // shifted row indices come back through the out argument.
                    for (int i = 1; i <= 3; i++)
                    {
                        SetRodAnchors(familyDoc, parameters, i, out var anchors);
                        rodsAnchorIndices.Add(i, anchors);
                    }
                    // Inputs whose names contain Clamp are dropped for this hanger type, so the
                    // generic loop below never writes them. The caller's list is changed in place.
                    parameters.RemoveAll(p => p.Name.Contains("Clamp"));
                }
                else if (hangerType == "Conduit Trapeze")
                {
                    SetConduitTrapezeParameters(familyDoc, parameters);
                }
                else //Ladder and Standard Wire Basket
                {
                    // The Channel Type value is taken as a family type name. The matching type
                    // becomes current, so every later Set in this method applies to that type.
                    SetChannelTypeParameter(familyDoc, parameters.Find(x => x.Name.Equals("Channel Type")));
                }
                // Runs for every hanger type, and must come before the removal below, which drops
                // these entries by name.
                SetChannelFinishMaterial(familyDoc, parameters);

                // Inputs already handled by the branch setters are removed by substring match, so
                // names such as "Rod 1 Top Anchor" or "Channel Type Row 2" go. Entries like "Rod
                // 3", "Cable Tray Width" and "3rd Rod Off Center" stay, and
                // Set3rdRodOmittedChannels reads them later.
                parameters.RemoveAll(p => p.Name.Contains("Anchor") || p.Name.Contains("Channel Type") || p.Name.Contains("Channel Finish Material"));
                foreach (var param in parameters)
                {
                    if (param is not null && param.Name is not null && param.Value is not null)
                    {
                        Console.WriteLine($"Setting Parameter: {param.Name}");
                        Console.WriteLine($"Parameter Value: {param.Value}");
                        // Upper Fittings is handled by SetUpperFittings and never written under
                        // its own name. An empty value falls through to the generic lookup
                        // instead.
                        if (param.Name.Equals("Upper Fittings") && !string.IsNullOrEmpty(param.Value))
                        {
                            SetUpperFittings(familyDoc, param);
                            continue;
                        }

                        // The family parameter is looked up by the exact input name. An input with
                        // no matching parameter is skipped without a message.
                        var familyParam = familyDoc.FamilyManager.get_Parameter(param.Name);
                        if (familyParam is not null)
                        {
                            try
                            {
                                // SetValueString parses the text the way the Revit interface does,
                                // so unit-bearing text such as 12" is accepted for a length
                                // parameter.
                                familyDoc.FamilyManager.SetValueString(familyParam, param.Value);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Failed setting value string parameter, setting INT instead");
                                // Fallback for parameters that reject a display string. Text that
                                // is not an integer leaves the parameter unchanged.
                                if (int.TryParse(param.Value, out int intValue))
                                {
                                    // An integer suits integer and yes/no parameters, so a value
                                    // of "1" turns a yes/no parameter on.
                                    familyDoc.FamilyManager.Set(familyParam, intValue);
                                }
                            }
                        }
                    }
                }

                // Runs after the generic loop, so the omit flags are written last.
                // rodsAnchorIndices[3] was filled by the first custom trapeze block.
                if (hangerType == "Custom Trapeze")
                {
                    Set3rdRodOmittedChannels(familyDoc, parameters, rodsAnchorIndices[3]);
                }
                


                // Two more entries are added to the caller's list before the creation loop: the
                // units argument, "IMPERIAL" by default, and the tool version.
                infoParameters.Add(new Param() { Name = "Creation Units", Value = units });
                infoParameters.Add(new Param() { Name = "Toolbar Version", Value = Assembly.GetExecutingAssembly().GetName().Version.ToString() });
                
                foreach (var param in infoParameters) 
                {
                    if (param is not null && param.Name is not null && param.Value is not null)
                    {
                        Console.WriteLine($"Creating Parameter: {param.Name}");
                        Console.WriteLine($"Parameter Value: {param.Value}");
                        try
                        {
                            // Each entry becomes a new text type parameter in the Data group; the
                            // false argument makes it a type rather than an instance parameter. If
                            // a parameter with that name already exists, AddParameter throws, the
                            // catch only logs, and the existing value is left as it was.
                            var InfoParam = familyDoc.FamilyManager.AddParameter(param.Name, GroupTypeId.Data, SpecTypeId.String.Text, false);
                            // The text is stored on the current family type.
                            familyDoc.FamilyManager.Set(InfoParam, param.Value);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine($"Failed creating \"{param.Name}\" parameter");
                        }
                    }
                }
                t.Commit();

            }
        }

        /// <summary>
        /// Writes each custom trapeze row's height from the channel type that
        /// SetCustomTrapezeChannelTypeParameters has just assigned, so it must run after that
        /// method. For each row it reads the row's channel type and double-channel flag from the
        /// current type, and looks up that type's height among the placed channel instances. The
        /// "Channel Height Row" parameter gets twice the height for a doubled row, and "Channel
        /// Height Ctrl" always gets the single height. For example, a height h on a doubled row
        /// writes 2h and h.
        /// </summary>
        private static void SetCustomTrapezeChannelHeights(Document familyDoc, List<Param> parameters)
        {
            // Get the number of rows
            var rowNumbers = parameters.FirstOrDefault(p => p.Name == "Rows number").Value;
            // A missing or non-numeric row count parses to 0, so the loop below does not run.
            int.TryParse(rowNumbers, out var parsedRowNumbers);

            // Get the actual heights of the channel types
            var channelHeights = GetChannelHeights(familyDoc);


            // Get all the channel type params
            var typeParams = familyDoc.FamilyManager.GetParameters().Where((p) => p.Definition.Name.Contains("Channel Type"));
            // Each set is filtered by a substring of the parameter name. Each row then picks the
            // first parameter in the set whose name contains the row's digits.
            var doubleChannelChannel = familyDoc.FamilyManager.GetParameters().Where((p) => p.Definition.Name.Contains("Double Channel"));
            var channelHeightRow = familyDoc.FamilyManager.GetParameters().Where((p) => p.Definition.Name.Contains("Channel Height Row"));
            var channelHeightCtrl = familyDoc.FamilyManager.GetParameters().Where((p) => p.Definition.Name.Contains("Channel Height Ctrl"));

            for (int i = 1; i <= parsedRowNumbers; i++)
            {
                var typeParam = typeParams.FirstOrDefault((p) => p.Definition.Name.Contains(i.ToString()));
                var doubleChannel = doubleChannelChannel.FirstOrDefault((p) => p.Definition.Name.Contains(i.ToString()));
                var channelHeightRowParam = channelHeightRow.FirstOrDefault((p) => p.Definition.Name.Contains(i.ToString()));
                var channelHeightCtrlParam = channelHeightCtrl.FirstOrDefault((p) => p.Definition.Name.Contains(i.ToString()));

                // The double-channel flag is a yes/no integer, and only 1 counts as doubled.
                var isDouble = familyDoc.FamilyManager.CurrentType.AsInteger(doubleChannel) == 1;
                var currTypeId = familyDoc.FamilyManager.CurrentType.AsElementId(typeParam);
                // The element name of the assigned type is the key into the map that
                // GetChannelHeights builds.
                var typeName = familyDoc.GetElement(currTypeId).Name;
                var height = channelHeights[typeName];

                // A failure of either Set is ignored. If the first Set throws, the control height
                // for that row is not written.
                try
                {
                    familyDoc.FamilyManager.Set(channelHeightRowParam, isDouble ? height * 2 : height);
                    familyDoc.FamilyManager.Set(channelHeightCtrlParam, height);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Maps each channel type name to its height, reading only placed instances of "Beam
        /// Loading Channel". A type with no placed instance is not in the map. For each type, the
        /// first instance seen supplies the value of its "Channel Height" type parameter as a
        /// double in Revit internal units.
        /// </summary>
        private static Dictionary<string, double> GetChannelHeights(Document familyDoc)
        {
            var channelFamilyName = "Beam Loading Channel";

            // Get all beam loading channels in the family
            var channels = new FilteredElementCollector(familyDoc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => x.Symbol.Family.Name.Equals(channelFamilyName)).ToList();

            var channelHeights = new Dictionary<string, double>();
            foreach (var c in channels)
            {
                if (!channelHeights.ContainsKey(c.Symbol.Name))
                {
                    var channelTypeName = c.Symbol.Name;
                    var channelHeight = c.Symbol.LookupParameter("Channel Height").AsDouble();
                    channelHeights.Add(channelTypeName, channelHeight);
                }
            }

            return channelHeights;
        }

        /// <summary>
        /// Chooses which rows between the third rod's Top and Bottom anchors the rod passes
        /// through. Width and offset are parsed in the invariant culture after inch marks are
        /// stripped, and unparsed text gives 0. An offset within half the tray width keeps every
        /// row. Otherwise a row is kept when half the width plus that row's extension on the offset
        /// side reaches the offset. For example, with width 24, offset -15 and an Ext_2 row value
        /// of 4, 12 + 4 = 16 ≥ 15 keeps the row.
        /// </summary>
        private static List<int> GetThirdRodChannelIndices(Document familyDoc, List<Param> parameters, Dictionary<string, int> anchors)
        {
            var cableTrayWidth = parameters.FirstOrDefault(p => p.Name.Equals("Cable Tray Width")).Value.Replace("\"", "");
            double.TryParse(cableTrayWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out double fCableTrayWidth);

            // Where is the 3rd Rod off-centered
            var thirdRodOffCenter = parameters.FirstOrDefault((p) => p.Name.Equals("3rd Rod Off Center")).Value.Replace("\"", "");
            double.TryParse(thirdRodOffCenter, NumberStyles.Float, CultureInfo.InvariantCulture, out double fThirdRodOffCenter);

            // A negative offset picks the Ext_2 extensions; zero or a positive offset picks Ext_1.
            var extSide = fThirdRodOffCenter < 0 ? "Channel Ext_2" : "Channel Ext_1";

            // Check if rod 3 is in the middle
            if (Math.Abs(fThirdRodOffCenter) < fCableTrayWidth / 2)
            {
                // Enumerable.Range takes a start and a count, so Top 0 and Bottom 3 give 0, 1, 2
                // and 3.
                return Enumerable.Range(anchors["Top"], anchors["Bottom"] - anchors["Top"] + 1).ToList();
            }

            var extSideParams = parameters.Where((p) => p.Name.Contains(extSide)).ToList();
            var thirdRodChannelIndices = new List<int>();
            for (int i = anchors["Top"]; i <= anchors["Bottom"]; i++)
            {
                // Index 0 is the ceiling anchor, which has no row extension, so it is always kept.
                if (i == 0)
                {
                    thirdRodChannelIndices.Add(i);
                }
                else
                {
                    // The extension input is found by the substring "Row i" among the names for
                    // the chosen side.
                    var param = extSideParams.FirstOrDefault((p) => p.Name.Contains($"Row {i}"));
                    double.TryParse(param.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedValue);
                    if (fCableTrayWidth / 2 + parsedValue >= Math.Abs(fThirdRodOffCenter) && anchors["Top"] <= i && anchors["Bottom"] >= i)
                    {
                        thirdRodChannelIndices.Add(i);
                    }
                }
            }
            return thirdRodChannelIndices;
        }

        /// <summary>
        /// Works out the rod's shifted anchor rows and resolves anchor types for them from the "Rod
        /// Top Anchor" and "Rod Bottom Anchor" families. It then sets "Rod n Top Anchor" and "Rod n
        /// Bottom Anchor". The indices are returned through anchors even when the Set calls fail,
        /// and such failures are ignored.
        /// </summary>
        private static void SetRodAnchors(Document familyDoc, List<Param> parameters, int rodIndex, out Dictionary<string, int> anchors)
        {
            anchors = GetRodAnchorIndices(parameters, rodIndex);

            var topAnchorId = GetAnchorTypeId(familyDoc, anchors["Top"], "Rod Top Anchor");
            var bottomAnchorId = GetAnchorTypeId(familyDoc, anchors["Bottom"], "Rod Bottom Anchor");

            var topAnchorParam = familyDoc.FamilyManager.get_Parameter($"Rod {rodIndex} Top Anchor");
            var bottomAnchorParam = familyDoc.FamilyManager.get_Parameter($"Rod {rodIndex} Bottom Anchor");

            try
            {
                familyDoc.FamilyManager.Set(topAnchorParam, topAnchorId);
                familyDoc.FamilyManager.Set(bottomAnchorParam, bottomAnchorId);

            }
            catch (Exception)
            {
            }
        }

        private static Dictionary<string, int> GetRodAnchorIndices(List<Param> parameters, int rodIndex)
        {
            // The non-short-circuit & runs both TryParse calls, and success is true only when both
            // inputs parse.
            var success = int.TryParse(parameters.FirstOrDefault((p) => p.Name.Equals($"Rod {rodIndex} Top Anchor"))?.Value, out int topRodIndexParsed)
                & int.TryParse(parameters.FirstOrDefault((p) => p.Name.Equals($"Rod {rodIndex} Bottom Anchor"))?.Value, out int bottomRodIndexParsed);

            if (success)
            {
                // Input rows are shifted up by one so that 0 can stand for the ceiling. For
                // example, an input of 0 becomes 1, which GetAnchorTypeId turns into "Level 1".
                topRodIndexParsed += 1;
                bottomRodIndexParsed += 1;
            }
            else
            {
                // If either input is missing or unparsed, both fall back to the ceiling at Top (0)
                // and row 1 at Bottom.
                topRodIndexParsed = 0;
                bottomRodIndexParsed = 1;
            }
            return new Dictionary<string, int>
            {
                {"Top", topRodIndexParsed },
                {"Bottom", bottomRodIndexParsed }
            };
        }

        /// <summary>
        /// Maps a row index to a type name, "Ceiling" for 0 and "Level n" otherwise, so 2 gives
        /// "Level 2". It returns the id of that type in the named family, or null when the family
        /// or the type is absent.
        /// </summary>
        private static ElementId GetAnchorTypeId(Document familyDoc, int anchorRowNb, string anchorFamilyName)
        {
            var family = new FilteredElementCollector(familyDoc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault((x) => x.Name.Equals(anchorFamilyName));

            var anchorTypeName = "";
            if (anchorRowNb == 0)
            {
                anchorTypeName = "Ceiling";
            }
            else
            {
                anchorTypeName = "Level " + anchorRowNb;
            }

            if (family is null)
            {
                return null;
            }

            return family.GetFamilySymbolIds().Select((id) => familyDoc.GetElement(id)).FirstOrDefault((t) => t.Name.Equals(anchorTypeName))?.Id;
        }

        /// <summary>
        /// Picks a clamp type by rising diameter bands: the first bound that is not below the gap
        /// wins. For example, 0.6 falls in the band up to 0.75, and anything above 6.0 takes the
        /// last type. The result is null if the clamp family or the type name is not found.
        /// </summary>
        private static ElementId GetClampTypeId(Document familyDoc, double gapDiameter)
        {
            var family = new FilteredElementCollector(familyDoc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault((x) => x.Name.Equals("P1100 - Pipe and Rigid Steel Conduit Clamp"));
            var clampTypeName = "";

            if (gapDiameter <= 0.375)
            {
                clampTypeName = "P1109 - 3/8\"";
            }
            else if (gapDiameter <= 0.5)
            {
                clampTypeName = "P1111 - 1/2\"";
            }
            else if (gapDiameter <= 0.75)
            {
                clampTypeName = "P1112 - 3/4\"";
            }
            else if (gapDiameter <= 1.0)
            {
                clampTypeName = "P1113 - 1\"";
            }
            else if (gapDiameter <= 1.25)
            {
                clampTypeName = "P1114 - 1 1/4\"";
            }
            else if (gapDiameter <= 1.5)
            {
                clampTypeName = "P1115 - 1 1/2\"";
            }
            else if (gapDiameter <= 2.0)
            {
                clampTypeName = "P1117 - 2\"";
            }
            else if (gapDiameter <= 2.5)
            {
                clampTypeName = "P1118 - 2 1/2\"";
            }
            else if (gapDiameter <= 3.0)
            {
                clampTypeName = "P1119 - 3\"";
            }
            else if (gapDiameter <= 3.5)
            {
                clampTypeName = "P1120 - 3 1/2\"";
            }
            else if (gapDiameter <= 4.0)
            {
                clampTypeName = "P1121 - 4\"";
            }
            else if (gapDiameter <= 5.0)
            {
                clampTypeName = "P1123 - 5\"";
            }
            else if (gapDiameter <= 6.0)
            {
                clampTypeName = "P1124 - 6\"";
            }
            else
            {
                clampTypeName = "P1126 - 8\"";
            }

            if (family is null)
            {
                return null;
            }

            return family.GetFamilySymbolIds().Select((id) => familyDoc.GetElement(id)).FirstOrDefault((t) => t.Name.Equals(clampTypeName))?.Id;
        }

        /// <summary>
        /// Acts only when the "Rod 3" input is exactly "1". Every level from Top to Bottom that
        /// GetThirdRodChannelIndices does not keep gets its "Rod 3 Omit Level n" flag set to 1. For
        /// example, with Top 0, Bottom 3 and kept rows {0, 3}, levels 1 and 2 are omitted.
        /// </summary>
        private static void Set3rdRodOmittedChannels(Document familyDoc, List<Param> parameters, Dictionary<string, int> anchors)
        {
            var should3rdRodBeOmitted = parameters.FirstOrDefault((p) => p.Name.Equals("Rod 3")).Value;

            if (should3rdRodBeOmitted != "1")
                return;

            // Which channels should we omit and where
            var thirdRodChannelIndices = GetThirdRodChannelIndices(familyDoc, parameters, anchors);

            // Omit the 3rd Rod parameters other then the given
            foreach (var channelIndexToOmit in Enumerable.Range(anchors["Top"], anchors["Bottom"] - anchors["Top"] + 1).Where(index => !thirdRodChannelIndices.Contains(index)))
            {
                var rodOmitParam = familyDoc.FamilyManager.get_Parameter($"Rod 3 Omit Level {channelIndexToOmit}");
                familyDoc.FamilyManager.Set(rodOmitParam, 1);
            }
        }

        /// <summary>
        /// Each input whose name contains "Channel Finish Material" is paired with the family
        /// parameter of the same name and with the first material whose name equals the value. If
        /// either is missing, that parameter keeps its current material.
        /// </summary>
        private static void SetChannelFinishMaterial(Document familyDoc, List<Param> parameters)
        {
            parameters.Where((p) => p.Name.Contains("Channel Finish Material")).ToList().ForEach(param =>
            {
                var matParam = familyDoc.FamilyManager.get_Parameter(param.Name);
                if (matParam is null)
                    return;

                var material = new FilteredElementCollector(familyDoc).OfClass(typeof(Material)).Where((x) => x.Name.Equals(param.Value)).FirstOrDefault();

                if (material is not null)
                {
                    familyDoc.FamilyManager.Set(matParam, material.Id);
                }
            });
        }

        private static void SetUpperFittings(Document familyDoc, Param param)
        {
            // Only these three parameter names are candidates for the upper fitting switch.
            var fittingParams = new List<string>();
            fittingParams.Add("HRCN");
            fittingParams.Add("P2894");
            fittingParams.Add("P2899");
            // The first fitting parameter whose name appears inside the selected value is switched
            // on. Only one fitting is set, even if the value names several.
            var fittingParam = familyDoc.FamilyManager.GetParameters().ToList().Where(x => fittingParams.Contains(x.Definition.Name) && param.Value.Contains(x.Definition.Name)).FirstOrDefault();
            if (fittingParam is not null)
            {
                familyDoc.FamilyManager.Set(fittingParam, 1);
            }
        }

        /// <summary>
        /// For each "Channel Type" input, the method looks up the type with that exact name among
        /// the types valid for the first placed "Beam Loading Channel" instance. It sets the row's
        /// type, then derives two flags from the type name. The text is cut after the first "T"
        /// when that T is neither the first nor the last character. Ending in 01T sets both flags,
        /// ending in T sets only the T flag, and ending in 01 sets only the double flag. For
        /// example, "A01T-X" is cut to "A01T" and sets both flags.
        /// </summary>
        private static void SetCustomTrapezeChannelTypeParameters(Document familyDoc, List<Param> parameters)
        {
            var channelFamilyName = "Beam Loading Channel";

            // Get all beam loading channels in the family
            var channels = new FilteredElementCollector(familyDoc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => x.Symbol.Family.Name.Equals(channelFamilyName)).FirstOrDefault().GetValidTypes()
                .ToList().Select(id => familyDoc.GetElement(id)).ToList();


            var typeParams = parameters.Where((p) => p.Name.Contains("Channel Type")).ToList();
            foreach (var typeParam in typeParams)
            {
                var endsWith01T = 0;
                var endsWith01 = 0;
                // The row number is the last character of the input name, used as a single
                // character in the T Channel and Double Channel parameter names.
                var legRowNb = typeParam.Name.Last();

                var selectedType = channels.FirstOrDefault((t) => t.Name.Equals(typeParam.Value));
                if (selectedType is null)
                {
                    // A name not among the valid types stops the whole method. In ChangeParameters
                    // this exception leaves the transaction uncommitted.
                    throw new Exception($"The selected channel type ({typeParam.Value}) is unavailable. Please define different type. The hanger will not be generated correctly.");
                }
                var selectedTypeId = selectedType?.Id;
                var endIndex = selectedType.Name.IndexOf("T");
                string slicedTypeName;

                if (endIndex > 0 && endIndex + 1 < selectedType.Name.Length)
                {
                    slicedTypeName = selectedType.Name.Substring(0, endIndex + 1);
                }
                else
                {
                    slicedTypeName = selectedType.Name;
                }
                if (slicedTypeName.EndsWith("01T"))
                {
                    endsWith01T = 1;
                    endsWith01 = 1;
                }
                else if (slicedTypeName.EndsWith("T"))
                {
                    endsWith01T = 1;
                }
                else if (slicedTypeName.EndsWith("01"))
                {
                    endsWith01 = 1;
                }

                var legTypeParam = familyDoc.FamilyManager.get_Parameter(typeParam.Name);
                var tTypeParam = familyDoc.FamilyManager.get_Parameter($"T Channel Row {legRowNb}");
                var doubleChannelParam = familyDoc.FamilyManager.get_Parameter($"Double Channel Row {legRowNb}");

                if (legTypeParam is not null)
                {
                    try
                    {
                        // The three Set calls run in order, so a failure skips the remaining ones
                        // for that row and the loop moves to the next input.
                        if (selectedTypeId != null)
                        {
                            familyDoc.FamilyManager.Set(legTypeParam, selectedTypeId);
                        }
                        if (tTypeParam is not null)
                        {
                            familyDoc.FamilyManager.Set(tTypeParam, endsWith01T);
                        }
                        if (doubleChannelParam is not null)
                        {
                            familyDoc.FamilyManager.Set(doubleChannelParam, endsWith01);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static void SetConduitTrapezeParameters(Document familyDoc, List<Param> parameters)
        {
            // Sizes are parsed in the invariant culture, and a missing or unparsed entry leaves 0,
            // which the checks further down treat as not given.
            double.TryParse(parameters.FirstOrDefault(x => x.Name.Equals("Conduit Size"))?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double conduitSize);
            double.TryParse(parameters.FirstOrDefault(x => x.Name.Equals("Nominal Length"))?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double nominalLength);
            double.TryParse(parameters.FirstOrDefault(x => x.Name.Equals("Rod Diameter"))?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rodDiameter);

            // The "Rod Count" input is written to the family parameter "Number of Rods".
            int.TryParse(parameters.FirstOrDefault(x => x.Name.Equals("Rod Count"))?.Value, out int rodCount);
            var lowerFitting = parameters.FirstOrDefault(x => x.Name.Equals("Lower Fittings"))?.Value;

            // The support type depends on both the conduit size band and the nominal length, and
            // the fitting type on the lower fitting text and the rod diameter. Either may come
            // back null.
            var supportTypeId = GetSupportTypeId(familyDoc, conduitSize, nominalLength);
            var fittingTypeId = GetFittingTypeId(familyDoc, lowerFitting, rodDiameter);

            var nominalLengthParam = familyDoc.FamilyManager.get_Parameter("Nominal Length");
            var supportParam = familyDoc.FamilyManager.get_Parameter("Support");
            var rodSizeParam = familyDoc.FamilyManager.get_Parameter("Rod Diameter");
            var rodCountParam = familyDoc.FamilyManager.get_Parameter("Number of Rods");
            var fittingParam = familyDoc.FamilyManager.get_Parameter("Fitting");


            try
            {
                // Values that are zero, meaning missing or unparsed, are skipped so the family
                // defaults stay. The rod count is written only when it is above 1. A parameter the
                // family lacks is skipped, so the others are still set.
                if (nominalLength > 0 && nominalLengthParam is not null)
                {
                    familyDoc.FamilyManager.Set(nominalLengthParam, nominalLength);
                }
                if (rodDiameter > 0 && rodSizeParam is not null)
                {
                    familyDoc.FamilyManager.Set(rodSizeParam, rodDiameter);
                }
                if (rodCount > 1 && rodCountParam is not null)
                {
                    familyDoc.FamilyManager.Set(rodCountParam, rodCount);
                }
                if (supportTypeId != null && supportParam is not null)
                {
                    familyDoc.FamilyManager.Set(supportParam, supportTypeId);
                }
                if (fittingTypeId != null && fittingParam is not null)
                {
                    familyDoc.FamilyManager.Set(fittingParam, fittingTypeId);
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks the support family by conduit size band: up to 1.25, up to 2.0, or above. For
        /// example, 1.5 selects "Conduit_Trapeze_Support_2_conduit_PG". A size of 0 from unparsed
        /// text falls in the first band. The method returns null when the family or the
        /// length-named type is absent.
        /// </summary>
        private static ElementId GetSupportTypeId(Document familyDoc, double conduitSize, double nominalLength)
        {
            string conduitOutputName;

            if (conduitSize <= 1.25)
            {
                conduitOutputName = "1_1_4";
            }
            else if (conduitSize <= 2.0)
            {
                conduitOutputName = "2";
            }
            else
            {
                conduitOutputName = "4";
            }

            var supportFamilyName = "Conduit_Trapeze_Support_" + conduitOutputName + "_conduit_PG";

            var family = new FilteredElementCollector(familyDoc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault((x) => x.Name.Equals(supportFamilyName));

            if (family is null)
            {
                return null;
            }
            // The support type name is the nominal length as text followed by an inch mark, so 12
            // must match a type named 12". The number is written in the invariant culture, as it
            // was read.
            return family.GetFamilySymbolIds().Select((id) => familyDoc.GetElement(id)).FirstOrDefault((t) => t.Name.Equals(nominalLength.ToString(CultureInfo.InvariantCulture)+"\""))?.Id;
        }

        /// <summary>
        /// "Hex Nut" picks the hex nut family and one of four types by exact rod diameter, and any
        /// other diameter, including 0, takes the last type. Any other fitting text, including
        /// null, picks the strut nut family, where 0.25 chooses one type and every other diameter
        /// the other. These diameters are exact in binary, so comparing them to text parsed as
        /// "0.375" and the like matches.
        /// </summary>
        private static ElementId GetFittingTypeId(Document familyDoc, string fitting, double rodDiameter)
        {
            string fittingFamilyName;
            string typeName;
            if (fitting == "Hex Nut")
            {
                fittingFamilyName = "Hex_Nut";
                if (rodDiameter == 0.375)
                {
                    typeName = "P1063 - Rod Dia 3/8\"";
                }
                else if (rodDiameter == 0.5)
                {
                    typeName = "P1064 - Rod Dia 1/2\"";
                }
                else if (rodDiameter == 0.625)
                {
                    typeName = "P1964 - Rod Dia 5/8\"";
                }
                else
                {
                    typeName = "P2471 - Rod Dia 3/4\"";
                }
            }
            else
            {
                fittingFamilyName = "UNISTRUT_STRUT_NUTS_FOR_THREADED_RODS";
                if (rodDiameter == 0.25)
                {
                    typeName = "P3018-1420EG";
                }
                else
                {
                    typeName = "P3018-3816EG";
                }
            }

            

            var family = new FilteredElementCollector(familyDoc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault((x) => x.Name.Equals(fittingFamilyName));

            if (family is null)
            {
                return null;
            }
            return family.GetFamilySymbolIds().Select((id) => familyDoc.GetElement(id)).FirstOrDefault((t) => t.Name.Equals(typeName))?.Id;
        }

        /// <summary>
        /// Walks the family types and makes the first one whose name equals the value current.
        /// Later Set calls in ChangeParameters then apply to it. With no match, the current type
        /// stays as it was.
        /// </summary>
        private static void SetChannelTypeParameter(Document familyDoc, Param param)
        {
            var allTypes = familyDoc.FamilyManager.Types.ForwardIterator();
            allTypes.Reset();
            while (allTypes.MoveNext())
            {
                if (((FamilyType)allTypes.Current).Name.Equals(param.Value))
                {
                    familyDoc.FamilyManager.CurrentType = allTypes.Current as FamilyType;
                    return;
                }
            }

        }

        /// <summary>
        /// Renames the current type of the family document.
        /// </summary>
        /// <param name="familyDoc">The family document.</param>
        /// <param name="typeName">The new type name.</param>
        public static void RenameCurrentType(Document familyDoc, string typeName)
        {
            // Uses its own transaction, separate from ChangeParameters, which commits immediately
            // after the rename.
            using (Transaction t = new(familyDoc, "Rename current type"))
            {
                t.Start();
                familyDoc.FamilyManager.RenameCurrentType(typeName);
                t.Commit();
            }
        }

        /// <summary>
        /// Cleans the family by purging types, parameters, formulas, and unused family data.
        /// </summary>
        /// <param name="familyDoc">The family document.</param>
        /// <param name="data">The data input.</param>
        public static void CleanFamily(Document familyDoc, DataInput data)
        {
            // The purge steps run in this fixed order: types, then parameters and formulas
            // filtered by the hanger type, then unused family data. No transaction is opened here.
            FamilyCleaner.PurgeTypes(familyDoc);
            FamilyCleaner.PurgeParameters(familyDoc, data.hanger_type);
            FamilyCleaner.PurgeFormulas(familyDoc, data.hanger_type);
            FamilyCleaner.PurgeUnusedFamilyData(familyDoc);
        }
    }
}
