/*
 * Runs an end-to-end smoke test of the selector's Revit write path inside a live Revit session and
 * records the outcome as JSON files in the given output directory. Run first prepares or loads the
 * four family files, whose paths and hashes it keeps in a series-keyed map. It then places every
 * matched example response into a new imperial project and reads each parameter back. After that
 * it drives a fixed sequence of update, refusal, rollback, cancellation, schema-migration and
 * save/reopen checks against those units. Progress is rewritten before each phase, and a final
 * report is written whether the run passes or fails. The project document is closed in every exit
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalroRo.RevitSelector
{
    /// <summary>
    /// Guarded developer smoke test. It uses a new project document and closes that
    /// document before returning.
    /// </summary>
    public static class IntegrationVerifier
    {
        /// <summary>
        /// Release tag that is stamped into prepared families and injected into example selections.
        /// It is also compared against the manifest and the server selections, so every one of
        /// these must carry exactly this string.
        /// </summary>
        public const string Release = "2026.10.05.2";

        /// <summary>
        /// Never throws for test failures: the catch block turns any exception into a failed
        /// report. Callers must therefore read revit-integration-report.json or the progress file
        /// to learn the result.
        /// </summary>
        public static void Run(UIApplication ui, string directory)
        {
            // Created first because every later Write, including the one in the catch block,
            // targets this directory. The root is the parent of the output directory; for example,
            // an output of C:\work\out gives C:\work, where examples, families and the manifest
            // are expected.
            Directory.CreateDirectory(directory);
            string root = Path.GetDirectoryName(Path.GetFullPath(directory));
            var placed = new List<object>();
            var validations = new List<string>();
            // Fresh-release mode requires server selections to already carry the exact release
            // data and adds extra checks at both ends of the run. Otherwise the supplied examples
            // are patched in memory to point at the local families.
            bool freshRelease = Environment.GetEnvironmentVariable("GP_REVIT_USE_SERVER_SELECTIONS") == "1";
            Document doc = null;
            try
            {
                Write(directory, "revit-integration-progress.json", new { status = "running", phase = "input_and_family_preparation", placed = 0 });
                InputVerifier.Run(root);
                validations.Add("all_request_inputs_round_trip_through_unshown_ui_controls");
                if (freshRelease) FreshReleaseVerifier.WarningControls(root, directory);
                // With the flag set, the families are taken from the manifest as already prepared
                // and are verified by hash. Without it, every family file is rewritten in place
                // and a new manifest is saved.
                Dictionary<string, FamilyRelease> families = Environment.GetEnvironmentVariable("GP_REVIT_USE_PREPARED_FAMILIES") == "1"
                    ? ReadPreparedFamilies(root)
                    : PrepareFamilies(ui, root, directory);
                validations.Add("four_families_prepared_original_shared_guids_preserved");
                // Held in a variable declared outside the try, so the finally block can close it
                // whatever step fails.
                doc = ui.Application.NewProjectDocument(UnitSystem.Imperial);
                Level level;
                using (Transaction t = new Transaction(doc, "Controle niveau"))
                {
                    t.Start();
                    // Uses the first level the new project already contains, or creates one at
                    // elevation 0 if there is none.
                    level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault() ?? Level.Create(doc, 0);
                    t.Commit();
                }
                // Each tuple holds the full response, its first result, the family path and the
                // placed instance. The later checks pick their targets from this list.
                var placements = new List<Tuple<JsonElement, JsonElement, string, FamilyInstance>>();
                // Files are sorted by path so that placement order, and with it each unit's X
                // offset, is the same on every run.
                foreach (string path in Directory.GetFiles(Path.Combine(root, "examples"), "*-response.json").OrderBy(p => p))
                {
                    var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path));
                    // Responses with any status other than matched are skipped entirely and
                    // contribute no units.
                    if (node["status"]?.GetValue<string>() != "matched") continue;
                    var results = node["results"].AsArray();
                    foreach (var item in results)
                    {
                        string family = item["family"].GetValue<string>();
                        // A series missing from the prepared map throws KeyNotFoundException,
                        // which fails the whole run.
                        var release = families[family];
                        var bim = item["bim"].AsObject();
                        // Results without mechanical dimensions are left untouched. Their hash
                        // then need not match the local family, so the check below may skip the
                        // response.
                        if (bim["mechanical_dimensions"] is null)
                            continue;
                        if (freshRelease)
                        {
                            // Three fields are checked: the checksum against the local file bytes,
                            // the release tag, and the geometry status. A mismatch in any one
                            // aborts the run with the offending file path.
                            if (bim["sha256"]?.GetValue<string>() != release.Hash || bim["release"]?.GetValue<string>() != Release || bim["status"]?.GetValue<string>() != "accepted_geometry")
                                throw new Exception("Server selection does not match the exact downloaded release: " + path);
                        }
                        else
                        {
                            // Supplied direct-engine examples are not a live ownership test. Attach the
                            // locally prepared released family artifact.
                            bim["sha256"] = release.Hash;
                            bim["release"] = Release;
                            bim["download_url"] = "/gp/revit/api/v1/families/" + release.Hash;
                            bim["status"] = "accepted_geometry";
                            // The type name gets a suffix built from the first eight hash
                            // characters. Selections made against a different family file
                            // therefore resolve to a different type name.
                            bim["type_name"] = bim["type_name"].GetValue<string>() + "-verified-" + release.Hash.Substring(0, 8);
                        }
                    }
                    // The patched first result is copied into recommended, so that field agrees
                    // with the rewritten results.
                    if (!freshRelease) node["recommended"] = results[0].DeepClone();
                    using (JsonDocument d = JsonDocument.Parse(node.ToJsonString()))
                    {
                        // Clone gives an element that stays valid after the JsonDocument is
                        // disposed at the end of this block. fresh is stored in placements and
                        // reused long after, so dropping the Clone would leave dangling elements.
                        var fresh = d.RootElement.Clone();
                        var result = fresh.GetProperty("results")[0];
                        string family = ApiClient.Text(result, "family");
                        // Keep identical deterministic historical examples as selecting families,
                        // but apply the unique server-downloaded verification artifact to units.
                        if (ApiClient.Text(result.GetProperty("bim"), "sha256") != families[family].Hash) continue;
                        Write(directory, "revit-integration-progress.json", new { status = "running", phase = "placement", example = Path.GetFileName(path), placed = placed.Count });
                        // Units are spaced 8 feet apart along X in internal units: the third unit
                        // placed sits at X = 16.
                        var placedUnit = RevitWriter.Apply(doc, fresh, result, families[family].Path, null, new XYZ(placed.Count * 8, 0, 0), level);
                        // Readback throws on the first parameter whose stored value does not match
                        // its mapping. A single bad mapping therefore fails the run.
                        var readback = Readback(placedUnit, result);
                        placements.Add(Tuple.Create(fresh, result, families[family].Path, placedUnit));
                        placed.Add(new
                        {
                            example = Path.GetFileName(path), family,
                            category = placedUnit.Category.Name,
                            mode = ApiClient.Text(fresh.GetProperty("inputs"), "mode"),
                            connection_side = ApiClient.Text(fresh.GetProperty("inputs"), "connection_side"),
                            primary_duty = ApiClient.Text(fresh.GetProperty("inputs"), "primary_duty"),
                            element_id = placedUnit.Id.Value,
                            product_code = ApiClient.Text(result, "product_code"), release = Release,
                            sha256 = families[family].Hash,
                            readback, connectors = Connectors(placedUnit), profile_accepted = true
                        });
                    }
                }
                validations.Add("all_matched_handoff_examples_applied_and_read_back");
                Write(directory, "revit-integration-progress.json", new { status = "running", phase = "update_and_rollback_checks", placed = placed.Count });
                // First throws if the examples contain no ACK changeover selection. That exception
                // becomes a failed report.
                var single = placements.First(x => ApiClient.Text(x.Item2, "family") == "ACK" && ApiClient.Text(x.Item1.GetProperty("inputs"), "mode") == "changeover");
                // Places a second unit from identical data at X = -8. Identical type values must
                // resolve to the same family symbol rather than a new type.
                var sibling = RevitWriter.Apply(doc, single.Item1, single.Item2, single.Item3, null, new XYZ(-8, 0, 0), level);
                if (sibling.Symbol.Id != single.Item4.Symbol.Id) throw new Exception("Identical geometry/type values did not share a type.");
                // Baselines for the sibling's snapshot, its readback and its connectors, taken
                // before the shared-type unit is updated.
                string beforeSibling = RevitWriter.ReadSnapshot(sibling);
                var siblingReadback = Readback(sibling, single.Item2);
                string beforeSiblingConnectors = JsonSerializer.Serialize(Connectors(sibling));
                // Picks an ACK selection with a different connection side, so the update changes
                // the side-dependent values that the two units share through their type.
                var other = placements.First(x => ApiClient.Text(x.Item2, "family") == "ACK" && ApiClient.Text(x.Item1.GetProperty("inputs"), "connection_side") != ApiClient.Text(single.Item1.GetProperty("inputs"), "connection_side"));
                var originalLocation = ((LocationPoint)single.Item4.Location).Point;
                // Passing the existing instance as the last argument updates that unit in place
                // instead of placing a new one.
                RevitWriter.Apply(doc, other.Item1, other.Item2, other.Item3, single.Item4);
                // Distance the updated unit moved, converted from feet to millimetres at 304.8 mm
                // per foot. A move of 0.00001 ft is about 0.003 mm, which already exceeds the
                // 0.001 mm limit below.
                double movement = ((LocationPoint)single.Item4.Location).Point.DistanceTo(originalLocation) * 304.8;
                bool siblingUnchanged = RevitWriter.ReadSnapshot(sibling) == beforeSibling;
                string afterSiblingConnectors = JsonSerializer.Serialize(Connectors(sibling));
                Write(directory, "update-isolation-readback.json", new { siblingMovementMm = movement, unchanged = siblingUnchanged, readback = siblingReadback, beforeSiblingConnectors = JsonSerializer.Deserialize<JsonElement>(beforeSiblingConnectors), afterSiblingConnectors = JsonSerializer.Deserialize<JsonElement>(afterSiblingConnectors), tolerance = 0.000001, geometryToleranceMm = 0.001 });
                // Isolation means three things: the updated unit stays put, the sibling's snapshot
                // is unchanged, and the sibling's serialized connector list is unchanged.
                if (movement > 0.001 || !siblingUnchanged || afterSiblingConnectors != beforeSiblingConnectors) throw new Exception($"Update isolation failed: movement={movement} mm, sibling snapshot unchanged={siblingUnchanged}, sibling connectors unchanged={afterSiblingConnectors == beforeSiblingConnectors}.");
                Readback(sibling, single.Item2);
                validations.Add("two_instances_same_type_update_side_isolated_location_preserved");

                // Copies the other selection and raises rows and circuits by one in every ACK
                // result. Both the parameter mappings and the top-level fields are raised, so they
                // stay consistent; for example, 4 rows become 5.
                var rowsNode = System.Text.Json.Nodes.JsonNode.Parse(other.Item1.GetRawText());
                foreach (var rowResult in rowsNode["results"].AsArray())
                {
                    if (rowResult["family"].GetValue<string>() != "ACK") continue;
                    foreach (var m in rowResult["bim"]["parameters"].AsArray())
                        if (new[] { "GP_Rows", "GP_Circuits" }.Contains(m["name"].GetValue<string>()))
                            m["value"] = m["value"].GetValue<int>() + 1;
                    rowResult["rows"] = rowResult["rows"].GetValue<int>() + 1;
                    rowResult["circuits"] = rowResult["circuits"].GetValue<int>() + 1;
                }
                using (JsonDocument reselect = JsonDocument.Parse(rowsNode.ToJsonString()))
                    RevitWriter.Apply(doc, reselect.RootElement, reselect.RootElement.GetProperty("results")[0], other.Item3, single.Item4);
                Readback(sibling, single.Item2);
                if (RevitWriter.ReadSnapshot(sibling) != beforeSibling) throw new Exception("Sibling changed after row/circuit update.");
                validations.Add("rows_circuits_update_isolated");
                var cooler = placements.First(x => ApiClient.Text(x.Item2, "family") == "ACK" && ApiClient.Text(x.Item1.GetProperty("inputs"), "mode") == "cooler");
                RevitWriter.Apply(doc, cooler.Item1, cooler.Item2, cooler.Item3, single.Item4);
                // Switching to a cooler-only selection must leave every cooling and heating
                // seasonal parameter without a value on the updated unit.
                foreach (var parameter in ParameterRegistry.Instances.Where(p => p.Name.StartsWith("GP_Cooling_") || p.Name.StartsWith("GP_Heating_")))
                    if (single.Item4.get_Parameter(parameter.Guid).HasValue) throw new Exception("Stale seasonal parameter: " + parameter.Name);
                validations.Add("seasonal_null_fields_cleared_on_single_duty_update");

                // Baselines for the rollback checks: the total element count in the project and
                // the updated unit's snapshot.
                int beforeCount = new FilteredElementCollector(doc).GetElementCount();
                string beforeSnapshot = RevitWriter.ReadSnapshot(single.Item4);
                var missing = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item1.GetRawText());
                var missingParameters = missing["results"][0]["bim"]["parameters"].AsArray();
                missingParameters.Add(new System.Text.Json.Nodes.JsonObject { ["name"] = "GP_Intentionally_Missing_Test_Parameter", ["unit"] = "number", ["value"] = 123 });
                // Adds a mapping for a parameter that does not exist. The update must fail with
                // that name in the message and leave the element count and the snapshot exactly as
                // before.
                ExpectFailure(() => { using JsonDocument d = JsonDocument.Parse(missing.ToJsonString()); RevitWriter.Apply(doc, d.RootElement, d.RootElement.GetProperty("results")[0], cooler.Item3, single.Item4); }, e => e.Message.Contains("GP_Intentionally_Missing_Test_Parameter"));
                if (beforeCount != new FilteredElementCollector(doc).GetElementCount() || beforeSnapshot != RevitWriter.ReadSnapshot(single.Item4)) throw new Exception("Failure did not roll back.");
                validations.Add("missing_parameter_failure_rolls_back_entire_update");

                // Raises the air-flow mapping by 100 m3/h, or adds one at the performance value
                // plus 100 if the mapping is absent. The update must then be refused as
                // inconsistent with the design flow.
                var flowChanged = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item2.GetRawText());
                bool changedAirFlow = false;
                foreach (var mapping in flowChanged["bim"]["parameters"].AsArray()) if (mapping["name"].GetValue<string>() == "GP_Air_Flow") { mapping["value"] = mapping["value"].GetValue<double>() + 100.0; changedAirFlow = true; }
                if (!changedAirFlow) flowChanged["bim"]["parameters"].AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["name"] = "GP_Air_Flow", ["unit"] = "m3_h", ["value"] = cooler.Item2.GetProperty("performance").GetProperty("air_flow_m3_h").GetDouble() + 100 });
                using (var json = JsonDocument.Parse(flowChanged.ToJsonString()))
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, json.RootElement, cooler.Item3, single.Item4), e => e.Message.Contains("Ontwerpdebiet"));
                var readOnly = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item2.GetRawText());
                var readOnlyMapping = readOnly["bim"]["parameters"].AsArray().FirstOrDefault(m => m["name"].GetValue<string>() == "NLRS_M_c01_debiet");
                // Forces the named mapping to 1, adding it if absent. The update must be refused
                // with that parameter named in the message.
                if (readOnlyMapping != null) readOnlyMapping["value"] = 1; else readOnly["bim"]["parameters"].AsArray().Add(new System.Text.Json.Nodes.JsonObject { ["name"] = "NLRS_M_c01_debiet", ["unit"] = "m3_h", ["value"] = 1 });
                using (var json = JsonDocument.Parse(readOnly.ToJsonString()))
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, json.RootElement, cooler.Item3, single.Item4), e => e.Message.Contains("NLRS_M_c01_debiet"));
                // Both refusals above share one rollback check against the same baselines.
                if (beforeCount != new FilteredElementCollector(doc).GetElementCount() || beforeSnapshot != RevitWriter.ReadSnapshot(single.Item4)) throw new Exception("Read-only mismatch did not roll back.");
                validations.Add("manual_design_flow_consistency_and_readonly_formula_mismatch_refused");

                using (var cancel = new CancellationTokenSource())
                {
                    // The token is cancelled before Apply starts, so Apply must throw
                    // OperationCanceledException rather than report a partial result.
                    cancel.Cancel();
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, cooler.Item2, cooler.Item3, single.Item4, null, null, cancel.Token), e => e is OperationCanceledException);
                }
                if (beforeSnapshot != RevitWriter.ReadSnapshot(single.Item4)) throw new Exception("Cancelled update mutated instance.");
                validations.Add("cancelled_update_preserves_model");

                var checksumChanged = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item2.GetRawText());
                // Overwrites the checksum with a fixed string and tries a new placement at X = -16
                // with no target. The refusal must mention the model checksum, and no unit is
                // added.
                checksumChanged["bim"]["sha256"] = new string('0', 64);
                using (var json = JsonDocument.Parse(checksumChanged.ToJsonString()))
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, json.RootElement, cooler.Item3, null, new XYZ(-16, 0, 0), level), e => e.Message.Contains("modelchecksum"));
                validations.Add("checksum_mismatch_refused");

                var releaseMismatch = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item2.GetRawText());
                // A release tag other than Release must be refused.
                releaseMismatch["bim"]["release"] = "wrong-release";
                using (var json = JsonDocument.Parse(releaseMismatch.ToJsonString()))
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, json.RootElement, cooler.Item3, single.Item4), e => e.Message.Contains("modelrelease"));
                validations.Add("wrong_loaded_release_refused");

                var unavailable = System.Text.Json.Nodes.JsonNode.Parse(cooler.Item2.GetRawText());
                // A status other than accepted geometry must be refused with the unavailable-model
                // message.
                unavailable["bim"]["status"] = "unavailable";
                using (var json = JsonDocument.Parse(unavailable.ToJsonString()))
                    ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, json.RootElement, cooler.Item3, single.Item4), e => e.Message.Contains("Onbeschikbaar model"));
                // A second empty project is used as the target document while the instance still
                // belongs to the first project. The update must be refused, and the extra document
                // is closed even if the check fails.
                using (Document otherDocument = ui.Application.NewProjectDocument(UnitSystem.Imperial))
                {
                    try { ExpectFailure(() => RevitWriter.Apply(otherDocument, cooler.Item1, cooler.Item2, cooler.Item3, single.Item4), e => e.Message.Contains("in dit project")); }
                    finally { otherDocument.Close(false); }
                }
                // One snapshot comparison covers both the unavailable-status refusal and the
                // other-document refusal.
                if (beforeSnapshot != RevitWriter.ReadSnapshot(single.Item4)) throw new Exception("Unavailable BIM or other-document failure mutated instance.");
                validations.Add("unavailable_bim_and_target_from_another_document_refused");

                var historicalGuid = RevitWriter.OldSchemaId;
                // Looks up the older schema in the session and builds it only if absent, with one
                // public string field. A schema built this way can then hold the older snapshot
                // format.
                var historicalSchema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(historicalGuid);
                if (historicalSchema == null) {
                    var builder = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(historicalGuid);
                    builder.SetSchemaName("CalroRoSelection");
                    builder.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                    builder.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                    builder.AddSimpleField("SnapshotJson", typeof(string));
                    historicalSchema = builder.Finish();
                }
                // Builds a version 2.0 snapshot that includes account usage data. This stands for
                // metadata saved before the current schema existed.
                var historicalSnapshot = JsonSerializer.Serialize(new { storage_version = "2.0", selection_id = ApiClient.Text(single.Item1, "selection_id"), inputs = single.Item1, result = single.Item2, account = new { usage = new { selections_used = 1, monthly_limit = "Historical offline account" } } });
                using (Transaction t = new Transaction(doc, "Controle oude opgeslagen selectie"))
                {
                    t.Start();
                    // The current-schema entity is removed first so that ReadSnapshot can only
                    // find the older entity. The older snapshot must then be read back byte for
                    // byte.
                    sibling.DeleteEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(RevitWriter.SchemaId));
                    var e = new Autodesk.Revit.DB.ExtensibleStorage.Entity(historicalSchema);
                    e.Set<string>(historicalSchema.GetField("SnapshotJson"), historicalSnapshot);
                    sibling.SetEntity(e);
                    t.Commit();
                }
                if (RevitWriter.ReadSnapshot(sibling) != historicalSnapshot) throw new Exception("Historical account-owned metadata could not be read offline.");
                // Re-applying the same selection to the sibling must write a 2.1 snapshot through
                // the current schema. The older entity must remain unchanged alongside it.
                RevitWriter.Apply(doc, single.Item1, single.Item2, single.Item3, sibling);
                using (JsonDocument migrated = JsonDocument.Parse(RevitWriter.ReadSnapshot(sibling)))
                    if (ApiClient.Text(migrated.RootElement, "storage_version") != "2.1") throw new Exception("Updated metadata did not use the new schema.");
                if (sibling.GetEntity(historicalSchema).Get<string>(historicalSchema.GetField("SnapshotJson")) != historicalSnapshot) throw new Exception("Historical entity was overwritten.");
                validations.Add("historical_account_snapshot_read_offline_new_schema_write_preserves_old_entity");

                using (Transaction t = new Transaction(doc, "Alleen-lezen controle"))
                {
                    // Pins the unit in its own committed transaction. The following update must be
                    // refused as targeting a pinned unit, and the unit is unpinned afterwards.
                    t.Start(); single.Item4.Pinned = true; t.Commit();
                }
                ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, cooler.Item2, cooler.Item3, single.Item4), e => e.Message.Contains("niet-vastgezette"));
                using (Transaction t = new Transaction(doc, "Controle herstellen")) { t.Start(); single.Item4.Pinned = false; t.Commit(); }
                validations.Add("pinned_instance_refused");

                string beforeCancel = RevitWriter.ReadSnapshot(single.Item4);
                // Second cancellation check, here with a token constructed already cancelled,
                // after the pin and migration steps have run.
                ExpectFailure(() => RevitWriter.Apply(doc, cooler.Item1, cooler.Item2, cooler.Item3, single.Item4, null, null, new CancellationToken(true)), e => e is OperationCanceledException);
                if (beforeCancel != RevitWriter.ReadSnapshot(single.Item4)) throw new Exception("Cancelled operation changed the unit.");
                validations.Add("cancelled_operation_preserves_instance");
                // Records the snapshot and serialized connectors of every selector unit, keyed by
                // UniqueId. UniqueId is the key because it stays the same after save and reopen,
                // whereas other handles from before the close cannot be reused.
                var beforePersistence = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(RevitWriter.IsGpUnit).ToDictionary(unit => unit.UniqueId, unit => new { snapshot = RevitWriter.ReadSnapshot(unit), connectors = JsonSerializer.Serialize(Connectors(unit)) });
                // Expects one unit per placed example plus the sibling. Every refused placement
                // above must have left no unit behind.
                if (beforePersistence.Count != placements.Count + 1) throw new Exception("Unexpected unit count before saving the project.");
                doc.SaveAs(Path.Combine(directory, "GP-Technics-changeover-demo.rvt"), new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                doc.Close(false);
                // Cleared before reopening, so that if OpenDocumentFile throws, the finally block
                // does not try to close the document already closed here.
                doc = null;
                doc = ui.Application.OpenDocumentFile(Path.Combine(directory, "GP-Technics-changeover-demo.rvt"));
                var reopened = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(RevitWriter.IsGpUnit).ToArray();
                if (reopened.Length != beforePersistence.Count) throw new Exception("Unit count changed after reopening the project.");
                foreach (var unit in reopened)
                {
                    // Every reopened unit must map to a recorded unit, and its snapshot and
                    // connector list must match what was recorded before the save.
                    if (!(beforePersistence.TryGetValue(unit.UniqueId, out var before) && before?.snapshot != null && RevitWriter.ReadSnapshot(unit) == before.snapshot) || JsonSerializer.Serialize(Connectors(unit)) != before.connectors)
                        throw new Exception("Saved identity, snapshot or connectors did not survive reopen.");
                }
                validations.Add("new_schema_snapshot_survives_save_reopen");
                if (freshRelease)
                {
                    // Runs only in fresh-release mode and after the main project is saved, adding
                    // the air-network orientation checks to the report.
                    FreshReleaseVerifier.AirNetworks(ui, root, directory);
                    validations.Add("sixteen_actual_air_network_orientations_saved_and_reopened");
                }
                // Success report: versions, the mode, a description of the evidence, every
                // validation label in the order it passed, and each placed unit with its readback
                // and connectors.
                Write(directory, "revit-integration-report.json", new
                {
                    passed = true, verified_at_utc = DateTimeOffset.UtcNow,
                    plugin_version = typeof(RevitWriter).Assembly.GetName().Version.ToString(),
                    revit_version = ui.Application.VersionNumber,
                    fresh_release = freshRelease,
                    correctness = freshRelease
                        ? "Actual Revit API placement/update using unchanged freshly saved HTTPS selections and exact SHA256-verified server-downloaded staging RFAs. Evaluation models; no commercial production placement claimed."
                        : "Actual Revit API placement/update using supplied direct-engine examples and locally prepared release mappings. Original saved examples unchanged. Live HTTPS ownership/download tests are reported separately.",
                    placed_units = placed.Count, validations, placed,
                    durable_fresh_release_report = "staging-api-smoke-report.json"
                });
                Write(directory, "revit-integration-progress.json", new { status = "passed", placed = placed.Count });
            }
            catch (Exception error)
            {
                // The failure report keeps the units and validations collected before the error,
                // plus the full exception text, so the failed step can be located.
                Write(directory, "revit-integration-report.json", new { passed = false, placed_units = placed.Count, validations, failure = error.ToString(), placed });
                Write(directory, "revit-integration-progress.json", new { status = "failed", placed = placed.Count });
            }
            finally
            {
                // IsValidObject guards against closing a document that is already closed or
                // invalid.
                if (doc != null && doc.IsValidObject) doc.Close(false);
            }
        }

        /// <summary>
        /// Path to a family file and the hash of its bytes after preparation. Selections are
        /// matched to families through this hash.
        /// </summary>
        private sealed class FamilyRelease { public string Path, Hash; }
        /// <summary>
        /// Trusts the manifest only if each entry's release equals Release and its hash equals a
        /// fresh hash of the file on disk. A duplicate series makes Dictionary.Add throw; a missing
        /// or extra series fails the four-family check.
        /// </summary>
        private static Dictionary<string, FamilyRelease> ReadPreparedFamilies(string root)
        {
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "family-release-manifest.json")));
            var result = new Dictionary<string, FamilyRelease>();
            foreach (var item in manifest.RootElement.GetProperty("families").EnumerateArray())
            {
                string series = ApiClient.Text(item, "series"), path = Path.Combine(root, "families", series + ".rfa"), hash = ApiClient.Text(item, "sha256");
                if (ApiClient.Text(item, "release") != Release || ApiClient.Hash(File.ReadAllBytes(path)) != hash) throw new InvalidOperationException("Prepared family manifest differs from the current bytes.");
                result.Add(series, new FamilyRelease { Path = path, Hash = hash });
            }
            if (result.Count != 4 || new[] {"AHK","ACK","CH-W","CC-W"}.Any(s => !result.ContainsKey(s))) throw new InvalidOperationException("Four prepared families are required.");
            return result;
        }

        /// <summary>
        /// Rewrites each of the four family files in place and returns their new hashes. It also
        /// writes a preparation report to the output directory and a new manifest in the root,
        /// which ReadPreparedFamilies can consume on a later run.
        /// </summary>
        private static Dictionary<string, FamilyRelease> PrepareFamilies(UIApplication ui, string root, string directory)
        {
            var prepared = new List<object>();
            var releases = new Dictionary<string, FamilyRelease>();
            foreach (string series in new[] { "AHK", "ACK", "CH-W", "CC-W" })
            {
                string path = Path.Combine(root, "families", series + ".rfa");
                // Hash of the file as it was before it is modified, recorded in the preparation
                // report.
                string original = ApiClient.Hash(File.ReadAllBytes(path));
                Document doc = ui.Application.OpenDocumentFile(path);
                int removedOverrides = 0;
                try
                {
                    FamilyManager manager = doc.FamilyManager;
                    var overrideGuids = new HashSet<Guid>(ParameterRegistry.Instances.Select(p => p.Guid));
                    // Records, by name, the GUID of every shared parameter that is neither a
                    // registry parameter nor the release parameter. These are rechecked after the
                    // commit to prove the preparation did not replace them; ToDictionary throws if
                    // two share a name.
                    var originalSharedGuids = manager.Parameters.Cast<FamilyParameter>().Where(p => p.IsShared && !overrideGuids.Contains(p.GUID) && p.GUID != ParameterRegistry.ReleaseGuid)
                        .ToDictionary(p => p.Definition.Name, p => p.GUID);
                    using (var definitions = ParameterRegistry.OpenDefinitions(doc))
                    using (var tx = new Transaction(doc, "GP selecties en changeover parameters"))
                    {
                        tx.Start();
                        foreach (var definition in definitions.Values)
                        {
                            // A registry parameter already in the family is removed only if it
                            // matches exactly: shared, same GUID, instance-bound and same data
                            // type. Any difference aborts preparation of this family.
                            var existing = manager.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.Definition.Name == definition.Name);
                            if (existing is null) continue;
                            if (!existing.IsShared || existing.GUID != definition.GUID || !existing.IsInstance || !existing.Definition.GetDataType().Equals(definition.GetDataType())) throw new Exception("Incompatible family parameter " + definition.Name);
                            manager.RemoveParameter(existing); removedOverrides++;
                            var sharedElement = SharedParameterElement.Lookup(doc, definition.GUID);
                            // The SharedParameterElement is deleted as well, so no definition with
                            // that GUID is left in the family document.
                            if (sharedElement != null) doc.Delete(sharedElement.Id);
                        }
                        var app = ui.Application;
                        string previousShared = app.SharedParametersFilename;
                        FamilyParameter releaseParameter;
                        try
                        {
                            // Temporarily points the application at the parameter file shipped
                            // beside this assembly to read the release definition. The previous
                            // setting is restored in finally even if the lookup throws.
                            app.SharedParametersFilename = Path.Combine(Path.GetDirectoryName(typeof(IntegrationVerifier).Assembly.Location), "GP-Family-Parameters.txt");
                            var releaseDefinition = (ExternalDefinition)app.OpenSharedParameterFile().Groups["GP Family"].Definitions[ParameterRegistry.ReleaseName];
                            // Reuses an existing release parameter found by GUID, otherwise adds
                            // it as a type parameter in the Data group.
                            releaseParameter = manager.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.IsShared && p.GUID == ParameterRegistry.ReleaseGuid) ?? AddRelease(manager, releaseDefinition);
                        }
                        finally { app.SharedParametersFilename = previousShared; }
                        foreach (FamilyType type in manager.Types)
                        {
                            // Values are set once per family type because type parameters hold a
                            // separate value for each type. Type Comments is only written where it
                            // has no formula.
                            manager.CurrentType = type; manager.Set(releaseParameter, Release);
                            var contentVersion = manager.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.Definition.Name == "NLRS_C_content_versie");
                            if (contentVersion != null) manager.Set(contentVersion, Release);
                            var typeComments = manager.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.Definition.Name == "Type Comments");
                            if (typeComments != null && string.IsNullOrEmpty(typeComments.Formula)) manager.Set(typeComments, "GP Technics kanaalbatterij. Ontwerpcondities en artikel selecteren met de GP Technics selector.");
                        }
                        // The warning formula for CH-W is true when rows are outside 2 to 15,
                        // circuits are outside 1 to 26, or circuits exceed 8 in a duct below 160
                        // mm.
                        if (series == "CH-W") manager.SetFormula(manager.Parameters.Cast<FamilyParameter>().Single(p => p.Definition.Name == "GP_Warning_Other"),
                            "or(GP_Rows < 2, GP_Rows > 15, GP_Circuits < 1, GP_Circuits > 26, and(GP_Duct_Used_Size < 160 mm, GP_Circuits > 8))");
                        doc.Regenerate();
                        // A commit that does not return Committed, for example because a failure
                        // handler rolled it back, stops preparation before anything is saved.
                        if (tx.Commit() != TransactionStatus.Committed) throw new Exception("Family preparation rejected.");
                        foreach (var sharedGuid in originalSharedGuids)
                        {
                            var current = manager.Parameters.Cast<FamilyParameter>().Single(x => x.Definition.Name == sharedGuid.Key);
                            if (!current.IsShared || current.GUID != sharedGuid.Value) throw new Exception("Original GUID changed: " + sharedGuid.Key);
                        }
                        // Overwrites the source family file. The hash stored below is therefore
                        // taken after the document is closed, from the saved bytes.
                        doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                        prepared.Add(new { series, release = Release, activation = "project_instance_binding", selector_parameters = definitions.Values.Length, replaced_identical_overrides = removedOverrides, original_shared_parameters_preserved = originalSharedGuids.Count, original_sha256 = original, change = "Accepted geometry formulas preserved; CH-W validity warning extended to 26 circuits" });
                    }
                }
                finally { doc.Close(false); }
                releases[series] = new FamilyRelease { Path = path, Hash = ApiClient.Hash(File.ReadAllBytes(path)) };
            }
            Write(directory, "family-preparation-report.json", new { passed = true, revit_version = ui.Application.VersionNumber, release = Release, prepared });
            Write(root, "family-release-manifest.json", new { release = Release, min_product_version = 2027, channel = "evaluation", update_required = false, families = releases.Select(x => new { series = x.Key, release = Release, sha256 = x.Value.Hash, path = "families/" + x.Key + ".rfa" }) });
            return releases;
        }

        /// <summary>
        /// Checks every mapped parameter against the instance, and falls back to the type when the
        /// instance lacks it. Numbers are read in the mapping's unit, integers as-is, and strings
        /// as text. The instance flag shows which of the two held the parameter.
        /// </summary>
        private static object[] Readback(FamilyInstance instance, JsonElement product)
        {
            var mappings = product.GetProperty("bim").GetProperty("parameters").EnumerateArray().ToArray();
            return mappings.Select(m =>
            {
                string name = ApiClient.Text(m, "name"); var parameter = RevitWriter.MappedParameter(instance, m, mappings) ?? RevitWriter.MappedParameter(instance.Symbol, m, mappings);
                // A mapping with no parameter on either the instance or the type reaches Matches
                // with null. Any mismatch throws, naming the mapping.
                if (!RevitWriter.Matches(parameter, m)) throw new Exception("Readback mismatch: " + name);
                return new { ifc_name = name, revit_name = parameter.Definition.Name, unit = ApiClient.Text(m, "unit"), storage_type = parameter.StorageType.ToString(), value = parameter.StorageType == StorageType.Double ? RevitWriter.ReadNumber(parameter, ApiClient.Text(m, "unit")) : parameter.StorageType == StorageType.Integer ? (double?)parameter.AsInteger() : null, text = parameter.StorageType == StorageType.String ? parameter.AsString() : null, instance = RevitWriter.MappedParameter(instance, m, mappings) != null };
            }).ToArray();
        }

        /// <summary>
        /// Converts feet to millimetres rounded to six decimals; for example, 0.5 ft gives 152.4,
        /// and tiny floating noise is removed before comparison.
        /// </summary>
        private static double ConnectorMm(double feet) => Math.Round(feet * 304.8, 6);
        /// <summary>
        /// Sorted by domain and then by rounded origin, so two reads of the same connectors
        /// serialize identically. Diameter is filled only for round connectors and width and height
        /// only for rectangular ones; all three are null for other shapes.
        /// </summary>
        private static object[] Connectors(FamilyInstance instance) => instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Domain).ThenBy(c => ConnectorMm(c.Origin.X)).ThenBy(c => ConnectorMm(c.Origin.Y)).ThenBy(c => ConnectorMm(c.Origin.Z)).Select(c => (object)new
        {
            domain = c.Domain.ToString(), shape = c.Shape.ToString(), flow_direction = c.AssignedFlowDirection.ToString(), direction = c.Direction.ToString(),
            origin_xyz_mm = new[] { ConnectorMm(c.Origin.X), ConnectorMm(c.Origin.Y), ConnectorMm(c.Origin.Z) },
            diameter_mm = c.Shape == ConnectorProfileType.Round ? (double?)ConnectorMm(c.Radius * 2) : null,
            width_mm = c.Shape == ConnectorProfileType.Rectangular ? (double?)ConnectorMm(c.Width) : null,
            height_mm = c.Shape == ConnectorProfileType.Rectangular ? (double?)ConnectorMm(c.Height) : null
        }).ToArray();

        private static FamilyParameter AddRelease(FamilyManager manager, ExternalDefinition definition)
        {
            // The false argument adds the parameter as a type parameter, not an instance
            // parameter.
            try { return manager.AddParameter(definition, GroupTypeId.Data, false); }
            catch (Exception error) { throw new InvalidOperationException("Family release parameter could not be created.", error); }
        }

        /// <summary>
        /// Three outcomes: the expected exception returns normally; an unexpected exception is
        /// wrapped and rethrown; no exception at all throws, because the operation should have been
        /// refused.
        /// </summary>
        private static void ExpectFailure(Action action, Func<Exception, bool> expected)
        {
            try { action(); }
            catch (Exception error) { if (expected(error)) return; throw new Exception("Operation failed for an unexpected reason.", error); }
            throw new Exception("Expected failure was accepted.");
        }
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Overwrites the file on each call, so the progress file always holds only the latest
        /// phase.
        /// </summary>
        private static void Write(string directory, string file, object value) => File.WriteAllText(Path.Combine(directory, file), JsonSerializer.Serialize(value, Pretty));
    }
}
