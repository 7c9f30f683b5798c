/*
 * Reads numeric scoreboard fields from a perspective-corrected camera frame. Preprocess turns the
 * warped colour image into a 0/255 mask, either with fixed black/white levels or with per-box
 * thresholds computed for the regions and manual digit boxes in Fields. ProcessFields then crops
 * those same boxes from the mask, splits them into glyphs and recognizes each glyph with the
 * learned Templates when usable, or with a 7-segment decoder otherwise. It passes the joined text
 * through the interpreter and stabilizer and returns each field's published value. A per-field
 * checksum over box geometry and pixels lets unchanged boxes skip recognition, and profiles
 * round-trip through JSON export and import.
 */
using System.Linq;
using System.Text.Json;
using AlreDex.Desktop.Services;
using OpenCvSharp;

namespace AlreDex.Desktop.Vision;

public class DratebexVisionEngine
{
    /// <summary>A slot holding fewer lit pixels than this fraction stays blank.</summary>
    private const double BlankDigitFill = 0.03;

    /// <summary>Minimum per-slot confidence a reading needs on every slot before
    /// the slot layout is learned from it.</summary>
    public const double SureDigitConfidence = 0.9;

    /// <summary>
    /// Canonical field names the localization helpers recognize; the resource key for each is
    /// "ocr.field_names." plus the name. Only the first five are created by
    /// InitializeDefaultFields, and names added by AddSportFields are not in this list, so they are
    /// shown as typed.
    /// </summary>
    public static readonly string[] StandardFieldNames = { "Time", "ShotClock", "HomeScore", "AwayScore", "Period", "HomeFouls", "AwayFouls", "HomeTimeouts", "AwayTimeouts", "Possession" };

    /// <summary>
    /// Returns the display name for a field. A standard name, matched after trimming and ignoring
    /// case, is looked up through I18nService; any other name comes back unchanged and untrimmed.
    /// For example " time " resolves to the key "ocr.field_names.Time" and yields its translation,
    /// or "Time" when T hands the key back unchanged.
    /// </summary>
    public static string GetLocalizedFieldName(string canonicalOrCustomName)
    {
        if (string.IsNullOrWhiteSpace(canonicalOrCustomName)) return "";
        foreach (var f in StandardFieldNames)
        {
            if (string.Equals(f, canonicalOrCustomName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var resId = "ocr.field_names." + f;
                var translated = I18nService.T(resId);
                return translated != resId ? translated : f;
            }
        }
        return canonicalOrCustomName;
    }

    /// <summary>
    /// Inverse of GetLocalizedFieldName: maps user text, either a canonical name or its current
    /// translation, to the canonical name, ignoring case and surrounding spaces. Text matching
    /// neither is returned trimmed, so custom field names pass through.
    /// </summary>
    public static string ResolveCanonicalFieldName(string inputText)
    {
        if (string.IsNullOrWhiteSpace(inputText)) return "";
        var s = inputText.Trim();
        foreach (var f in StandardFieldNames)
        {
            if (string.Equals(f, s, StringComparison.OrdinalIgnoreCase)) return f;
            if (string.Equals(GetLocalizedFieldName(f), s, StringComparison.OrdinalIgnoreCase)) return f;
        }
        return s;
    }

    /// <summary>
    /// Maps one of the SupportedFormats strings to its resource key and returns the translation.
    /// The match is exact and case-sensitive. Any other string uses the Custom key, and when that
    /// key has no translation (T returns the key itself) the input string is shown as is.
    /// </summary>
    public static string GetLocalizedFormatName(string canonicalFormat)
    {
        var resId = canonicalFormat switch
        {
            "Time (mm:ss)" => "ocr.formats.Time_MMSS",
            "Time (mm:ss, ss.d)" => "ocr.formats.Time_MMSS_SSD",
            "Time (hh:mm:ss.d)" => "ocr.formats.Time_HHMMSSD",
            "Shot Clock (ss)" => "ocr.formats.Shot_SS",
            "Shot Clock (ss, s.d)" => "ocr.formats.Shot_SSD",
            "Period (1st, 2nd, 3rd, 4th, OT)" => "ocr.formats.Period_OT",
            "Period Custom (1st, 2nd, .., 9th)" => "ocr.formats.Period_Custom",
            "Symbols" => "ocr.formats.Symbols",
            _ => "ocr.formats.Custom"
        };
        var translated = I18nService.T(resId);
        return translated != resId ? translated : canonicalFormat;
    }

    /// <summary>
    /// Format strings a field's TimeFormat may hold. They must stay character-for-character equal
    /// to the cases in GetLocalizedFormatName and to the "Symbols" test in ImportProfileJson,
    /// because both compare with ordinal equality.
    /// </summary>
    public static readonly string[] SupportedFormats = { 
        "Time (mm:ss)", "Time (mm:ss, ss.d)", "Time (hh:mm:ss.d)", 
        "Shot Clock (ss)", "Shot Clock (ss, s.d)",
        "Period (1st, 2nd, 3rd, 4th, OT)", "Period Custom (1st, 2nd, .., 9th)", "Custom", "Symbols" 
    };

    /// <summary>
    /// Image-processing settings read by Preprocess, the per-box thresholding, recognition and the
    /// stabilizer; ImportProfileJson overwrites them key by key.
    /// </summary>
    public OcrProcessingConfig Config { get; } = new();
    /// <summary>
    /// Fields in processing order. ProcessFields walks this list and keys its result by Name.
    /// BuildAutoThresholdBinary thresholds only the boxes listed here, so a box added after
    /// Preprocess ran is read from the global Otsu mask until the next frame.
    /// </summary>
    public List<DratebexFieldRegion> Fields { get; } = new();

    /// <summary>
    /// Learned glyph examples. RecognizeDigit switches from the 7-segment decoder to these as soon
    /// as IsUsable is true; TeachField adds to them and ImportProfileJson replaces them.
    /// </summary>
    public DigitTemplateSet Templates { get; } = new();

    /// <summary>
    /// Starts with the five default fields, so a new engine can read a frame from
    /// RenderSyntheticArenaCameraFrame without any setup.
    /// </summary>
    public DratebexVisionEngine()
    {
        InitializeDefaultFields();
    }

    /// <summary>
    /// Replaces all fields with five defaults whose regions sit in the 600 x 340 warped board
    /// space, at the same rectangles the synthetic renderer draws its digit panels on. Only the
    /// shot clock gets validation bounds (5 to 24 seconds), and Time is the only default that looks
    /// for delimiters.
    /// </summary>
    public void InitializeDefaultFields()
    {
        Fields.Clear();
        
        // Time
        Fields.Add(new DratebexFieldRegion 
        { 
            Name = "Time", 
            TimeFormat = "Time (mm:ss)",
            Regions = new() { new Rect(185, 18, 230, 96) },
            RecognizeDelimiters = true
        });
        
        // Shot Clock
        Fields.Add(new DratebexFieldRegion 
        { 
            Name = "ShotClock", 
            TimeFormat = "Shot Clock (ss, s.d)",
            Regions = new() { new Rect(235, 142, 130, 92) },
            RecognizeDelimiters = false,
            ValidationMaxSecs = 24,
            ValidationMinSecs = 5
        });
        
        // Scores Home and Away
        Fields.Add(new DratebexFieldRegion 
        { 
            Name = "HomeScore", 
            TimeFormat = "Custom",
            Regions = new() { new Rect(22, 132, 155, 102) },
            RecognizeDelimiters = false
        });
        
        Fields.Add(new DratebexFieldRegion 
        { 
            Name = "AwayScore", 
            TimeFormat = "Custom",
            Regions = new() { new Rect(422, 132, 155, 102) },
            RecognizeDelimiters = false
        });
        
        // Period
        Fields.Add(new DratebexFieldRegion 
        { 
            Name = "Period", 
            TimeFormat = "Period (1st, 2nd, 3rd, 4th, OT)",
            Regions = new() { new Rect(255, 250, 90, 68) },
            RecognizeDelimiters = false
        });
    }

    // ------------------------------------------------------------------
    // Per-sport scoreboard fields (beyond the basic time/clock/score/period)
    // ------------------------------------------------------------------
    public void AddSportFields(ScoreboardSportBranch sport)
    {
        // Chooses the extra field names for a sport; sports not listed add nothing.
        string[] extra = sport switch
        {
            ScoreboardSportBranch.Volleyball or ScoreboardSportBranch.Tennis
                => new[] { "HomeSets", "AwaySets" },
            ScoreboardSportBranch.Handball or ScoreboardSportBranch.IceHockey or ScoreboardSportBranch.WaterPolo
                => new[] { "HomePenalty1", "AwayPenalty1" },
            _ => Array.Empty<string>(),
        };

        foreach (var name in extra)
        {
            // Names already present, compared ignoring case, are skipped, so calling this twice or
            // after an import adds no duplicates.
            if (Fields.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
            // New fields start with no regions and no manual digit boxes, so they have nothing to
            // read until the user draws boxes. Penalty fields read as mm:ss with delimiter
            // detection; the rest are Custom.
            Fields.Add(new DratebexFieldRegion
            {
                Name = name,
                TimeFormat = name.Contains("Penalty") ? "Time (mm:ss)" : "Custom",
                Regions = new(),
                RecognizeDelimiters = name.Contains("Penalty"),
            });
        }
    }

    /// <summary>
    /// Removes every drawn box and the last reading from all fields but keeps their names, formats
    /// and validation settings, so a new layout can be drawn for the same outputs.
    /// </summary>
    public void ClearAllBoxesKeepFields()
    {
        foreach (var f in Fields)
        {
            f.Regions.Clear();
            f.ManualDigits.Clear();
            f.AutoSegmentedDigits.Clear();
            // This is the same no-digits text ProcessFields shows for a field without boxes.
            f.LastValidValue = I18nService.T("ocr.no_digits");
            f.LastConfidence = 0.0;
        }
    }

    /// <summary>
    /// Moves (dx, dy) and resizes (dw, dh) every region and manual digit box of one field, or of
    /// all fields when onlyField is null. Growth is centred: the origin moves left and up by half
    /// the size change. For a region at x 50, width 100, with dw 10, the new width is 110 and x
    /// becomes 50 - 5 = 45. Integer division truncates, so dw of 1 or -1 leaves x in place.
    /// </summary>
    public void NudgeBoxes(int dx, int dy, int dw, int dh, DratebexFieldRegion? onlyField = null, Size? currentBoardSize = null)
    {
        var targets = onlyField != null ? new List<DratebexFieldRegion> { onlyField } : Fields;
        // Falls back to the 600 x 340 default board when no usable size is passed.
        var safeSize = currentBoardSize is { Width: > 0, Height: > 0 } sz ? sz : new Size(600, 340);

        foreach (var f in targets)
        {
            // Zero marks the cached checksum as invalid. ComputeFieldBinaryChecksum never returns
            // zero, so the next ProcessFields call re-reads this field.
            f.LastBinaryChecksum = 0;

            for (int i = 0; i < f.Regions.Count; i++)
            {
                var r = f.Regions[i];
                // Regions stay at least 14 px and at most the board size minus 4; the position is
                // then clamped so the resized box fits inside the board.
                int newW = Math.Clamp(r.Width + dw, 14, Math.Max(14, safeSize.Width - 4));
                int newH = Math.Clamp(r.Height + dh, 14, Math.Max(14, safeSize.Height - 4));
                int newX = Math.Clamp(r.X + dx - dw / 2, 0, Math.Max(0, safeSize.Width - newW));
                int newY = Math.Clamp(r.Y + dy - dh / 2, 0, Math.Max(0, safeSize.Height - newH));
                f.Regions[i] = ClampRect(new Rect(newX, newY, newW, newH), safeSize);
            }
            for (int j = 0; j < f.ManualDigits.Count; j++)
            {
                var d = f.ManualDigits[j];
                // Manual digit boxes use smaller minimums, 8 px wide and 12 px high, since each
                // holds a single glyph.
                int newDW = Math.Clamp(d.Width + dw, 8, Math.Max(8, safeSize.Width - 4));
                int newDH = Math.Clamp(d.Height + dh, 12, Math.Max(12, safeSize.Height - 4));
                int newDX = Math.Clamp(d.X + dx - dw / 2, 0, Math.Max(0, safeSize.Width - newDW));
                int newDY = Math.Clamp(d.Y + dy - dh / 2, 0, Math.Max(0, safeSize.Height - newDH));
                f.ManualDigits[j] = ClampRect(new Rect(newDX, newDY, newDW, newDH), safeSize);
            }
            // NotifyMetadataChanged is called once per field, after all its boxes are updated.
            f.NotifyMetadataChanged();
        }
    }

    /// <summary>
    /// Re-centres each region on the lit shapes found near it in a binary frame. Manual digit boxes
    /// are not moved. A region changes only when matching shapes are found and the padded result is
    /// at least 24 x 24.
    /// </summary>
    public void AutoAlignFieldsToShiftedDigits(Mat binaryImg)
    {
        if (binaryImg.Empty()) return;

        var safeSize = new Size(binaryImg.Cols, binaryImg.Rows);
        foreach (var f in Fields)
        {
            for (int ri = 0; ri < f.Regions.Count; ri++)
            {
                var r = f.Regions[ri];
                // The search window extends 65 px left and right and 45 px up and down around the
                // region, cut at the image edges.
                int rx = Math.Max(0, r.X - 65);
                int ry = Math.Max(0, r.Y - 45);
                int rr = Math.Min(safeSize.Width, r.Right + 65);
                int rb = Math.Min(safeSize.Height, r.Bottom + 45);
                var searchRect = new Rect(rx, ry, Math.Max(16, rr - rx), Math.Max(16, rb - ry));

                // The clone gives FindContours its own buffer rather than a view into binaryImg.
                using var localROI = new Mat(binaryImg, searchRect).Clone();
                Cv2.FindContours(localROI, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var matched = new List<Rect>();

                foreach (var c in contours)
                {
                    var br = Cv2.BoundingRect(c);
                    if (br.Width < 3 || br.Height < 3) continue;
                    // A shape counts if it is at least 8 px wide, or at least as tall as the
                    // larger of 14 px and a quarter of the region height; specks under 3 px were
                    // already dropped.
                    if (br.Width >= 8 || br.Height >= Math.Max(14, r.Height * 0.25))
                    {
                        var absRect = new Rect(searchRect.X + br.X, searchRect.Y + br.Y, br.Width, br.Height);
                        int cx = absRect.X + absRect.Width / 2;
                        int cy = absRect.Y + absRect.Height / 2;
                        // Only shapes whose centre lies within a tolerance around the old region
                        // are kept. The tolerance is wider to the right (55) and below (38) than
                        // to the left (35) and above (28).
                        if (cx >= r.X - 35 && cx <= r.Right + 55 && cy >= r.Y - 28 && cy <= r.Bottom + 38)
                            matched.Add(absRect);
                    }
                }

                if (matched.Count > 0)
                {
                    int nx = matched.Min(b => b.Left);
                    int ny = matched.Min(b => b.Top);
                    int nr = matched.Max(b => b.Right);
                    int nb = matched.Max(b => b.Bottom);
                    int pad = 12;
                    int padY = 10;
                    // The new region is the union of the kept shapes, padded 12 px left and right
                    // and 10 px top and bottom, clamped to the image. For shapes spanning x 200 to
                    // 380 the new region starts at x 188 with width 180 + 24 = 204.
                    var next = ClampRect(new Rect(nx - pad, ny - padY, (nr - nx) + pad * 2, (nb - ny) + padY * 2), safeSize);
                    if (next.Width >= 24 && next.Height >= 24)
                        f.Regions[ri] = next;
                }
            }
        }
    }

    /// <summary>
    /// Serializes the perspective corners, every field's settings and boxes, the whole Config
    /// object and the exported templates into indented JSON that ImportProfileJson reads back.
    /// </summary>
    public string ExportProfileJson(Point2f[] corners)
    {
        // Corner coordinates are rounded to four decimal places.
        var cornerList = corners.Select(c => new Dictionary<string, double>
        {
            ["x"] = Math.Round(c.X, 4),
            ["y"] = Math.Round(c.Y, 4)
        }).ToList();

        // Fields are keyed by Name, so two fields with the same name leave only the later one in
        // the output.
        var fieldsDict = new Dictionary<string, object>();
        foreach (var f in Fields)
        {
            fieldsDict[f.Name] = new
            {
                name = f.Name,
                vmix_field = f.VmixFieldName,
                time_format = f.TimeFormat,
                recognize_delimiters = f.RecognizeDelimiters,
                remove_digits_after_delimiter = f.RemoveDigitsAfterDelimiter,
                ignore_empty_values = f.IgnoreEmptyValues,
                validation_min_secs = f.ValidationMinSecs,
                validation_max_secs = f.ValidationMaxSecs,
                regions = f.Regions.Select(r => new { x = r.X, y = r.Y, w = r.Width, h = r.Height }).ToList(),
                digits = f.ManualDigits.Select(d => new { x = d.X, y = d.Y, w = d.Width, h = d.Height }).ToList()
            };
        }

        // Config is written with the serializer's default naming, which keeps the C# property
        // names; ImportProfileJson reads those same PascalCase names back.
        var root = new Dictionary<string, object>
        {
            ["perspective_corners"] = cornerList,
            ["fields"] = fieldsDict,
            ["ocr_config"] = Config,
            ["digit_templates"] = Templates.Export()
        };
        return JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Loads a profile written by ExportProfileJson. Each section is optional: corners are replaced
    /// only when exactly four are given, config keys that are absent keep their current values, and
    /// the field list is replaced only when a fields object exists. Templates are cleared in every
    /// case, even when the profile has none. Returns false on any parsing or type error; sections
    /// applied before the error are not rolled back, so corners, Config or Fields may already have
    /// changed.
    /// </summary>
    public bool ImportProfileJson(string json, ref Point2f[] corners)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Corners
            if (root.TryGetProperty("perspective_corners", out var pc) && pc.ValueKind == JsonValueKind.Array && pc.GetArrayLength() == 4)
            {
                var newPts = new Point2f[4];
                int i = 0;
                foreach (var el in pc.EnumerateArray())
                {
                    // A corner missing x or y gets 0 for that coordinate.
                    float x = el.TryGetProperty("x", out var px) ? (float)px.GetDouble() : 0;
                    float y = el.TryGetProperty("y", out var py) ? (float)py.GetDouble() : 0;
                    newPts[i++] = new Point2f(x, y);
                }
                corners = newPts;
            }

            // Config
            if (root.TryGetProperty("ocr_config", out var cfg) && cfg.ValueKind == JsonValueKind.Object)
            {
                // Each setting is copied only when present. A present value of the wrong JSON kind
                // throws, and the whole import returns false.
                if (cfg.TryGetProperty("UseMaxGrayscale", out var useMaxGrayscale)) Config.UseMaxGrayscale = useMaxGrayscale.GetBoolean();
                if (cfg.TryGetProperty("InvertColors", out var invertColors)) Config.InvertColors = invertColors.GetBoolean();
                if (cfg.TryGetProperty("FieldAutoInvert", out var fieldAutoInvert)) Config.FieldAutoInvert = fieldAutoInvert.GetBoolean();
                // AutoThreshold is checked for a boolean kind first, so a non-boolean value is
                // ignored instead of failing the import.
                if (cfg.TryGetProperty("AutoThreshold", out var autoThreshold) &&
                    (autoThreshold.ValueKind == JsonValueKind.True || autoThreshold.ValueKind == JsonValueKind.False))
                    Config.AutoThreshold = autoThreshold.GetBoolean();
                if (cfg.TryGetProperty("BlackLevel", out var blackLevel)) Config.BlackLevel = blackLevel.GetInt32();
                if (cfg.TryGetProperty("WhiteLevel", out var whiteLevel)) Config.WhiteLevel = whiteLevel.GetInt32();
                if (cfg.TryGetProperty("PixelConnectivity", out var pixelConnectivity)) Config.PixelConnectivity = pixelConnectivity.GetInt32();
                if (cfg.TryGetProperty("ErodeLevel", out var erodeLevel)) Config.ErodeLevel = erodeLevel.GetInt32();
                if (cfg.TryGetProperty("DilateLevel", out var dilateLevel)) Config.DilateLevel = dilateLevel.GetInt32();
                if (cfg.TryGetProperty("ItalicCorrection", out var italicCorrection)) Config.ItalicCorrection = italicCorrection.GetInt32();
                if (cfg.TryGetProperty("NormDigitWidth", out var normDigitWidth)) Config.NormDigitWidth = normDigitWidth.GetInt32();
                if (cfg.TryGetProperty("NormDigitHeight", out var normDigitHeight)) Config.NormDigitHeight = normDigitHeight.GetInt32();
                if (cfg.TryGetProperty("BinaryThresholdFloor", out var thresholdFloor)) Config.BinaryThresholdFloor = thresholdFloor.GetInt32();
                if (cfg.TryGetProperty("AutoThresholdStrength", out var autoThresholdStrength)) Config.AutoThresholdStrength = autoThresholdStrength.GetDouble();
                if (cfg.TryGetProperty("AutoThresholdMinContrast", out var autoThresholdMinContrast)) Config.AutoThresholdMinContrast = autoThresholdMinContrast.GetInt32();
                if (cfg.TryGetProperty("StabilizeOutput", out var stabilizeOutput)) Config.StabilizeOutput = stabilizeOutput.GetBoolean();
                if (cfg.TryGetProperty("ClockStepHoldMs", out var clockStepHoldMs)) Config.ClockStepHoldMs = clockStepHoldMs.GetInt32();
                if (cfg.TryGetProperty("ValueChangeHoldMs", out var valueChangeHoldMs)) Config.ValueChangeHoldMs = valueChangeHoldMs.GetInt32();
                if (cfg.TryGetProperty("BlankHoldMs", out var blankHoldMs)) Config.BlankHoldMs = blankHoldMs.GetInt32();
                if (cfg.TryGetProperty("ClockJumpHoldMs", out var clockJumpHoldMs)) Config.ClockJumpHoldMs = clockJumpHoldMs.GetInt32();
                if (cfg.TryGetProperty("UnusualChangeHoldMs", out var unusualChangeHoldMs)) Config.UnusualChangeHoldMs = unusualChangeHoldMs.GetInt32();
                if (cfg.TryGetProperty("UnsureDigitHoldMs", out var unsureDigitHoldMs)) Config.UnsureDigitHoldMs = unsureDigitHoldMs.GetInt32();
            }

            // Learned digit templates
            Templates.Clear();
            // The templates object is read as a map from string keys to lists of strings and
            // handed to Templates.Import.
            if (root.TryGetProperty("digit_templates", out var dt) && dt.ValueKind == JsonValueKind.Object)
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(dt.GetRawText());
                if (dict != null) Templates.Import(dict);
            }

            // Fields
            if (root.TryGetProperty("fields", out var fs) && fs.ValueKind == JsonValueKind.Object)
            {
                // The current fields are dropped before the new ones are built, so a failure
                // partway through leaves only the fields read so far.
                Fields.Clear();
                foreach (var fieldProp in fs.EnumerateObject())
                {
                    var f = fieldProp.Value;
                    // The stored name wins over the property key; a null name falls back to the
                    // key.
                    var name = f.TryGetProperty("name", out var n) ? (n.GetString() ?? fieldProp.Name) : fieldProp.Name;
                    // An absent or blank output field name defaults to the field name plus
                    // ".Text".
                    var field = new DratebexFieldRegion
                    {
                        Name = name,
                        VmixFieldName = f.TryGetProperty("vmix_field", out var vf) && !string.IsNullOrWhiteSpace(vf.GetString()) ? vf.GetString()! : name + ".Text"
                    };

                    field.TimeFormat = f.TryGetProperty("time_format", out var tf) ? (tf.GetString() ?? "Custom") : "Custom";
                    field.RecognizeDelimiters = f.TryGetProperty("recognize_delimiters", out var rd) && rd.GetBoolean();
                    field.RemoveDigitsAfterDelimiter = f.TryGetProperty("remove_digits_after_delimiter", out var removeDigits) && removeDigits.GetBoolean();
                    field.IgnoreEmptyValues = f.TryGetProperty("ignore_empty_values", out var ignoreEmpty) && ignoreEmpty.GetBoolean();
                    // Missing validation bounds default to 5 and 24 seconds, the same bounds the
                    // default shot clock uses.
                    field.ValidationMinSecs = f.TryGetProperty("validation_min_secs", out var min) ? min.GetInt32() : 5;
                    field.ValidationMaxSecs = f.TryGetProperty("validation_max_secs", out var max) ? max.GetInt32() : 24;

                    if (f.TryGetProperty("regions", out var rs) && rs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var r in rs.EnumerateArray())
                        {
                            // Each rectangle needs all four of x, y, w and h; GetProperty throws
                            // on a missing one, which fails the import.
                            field.Regions.Add(new Rect(
                                r.GetProperty("x").GetInt32(),
                                r.GetProperty("y").GetInt32(),
                                r.GetProperty("w").GetInt32(),
                                r.GetProperty("h").GetInt32()
                            ));
                        }
                    }

                    if (f.TryGetProperty("digits", out var ds) && ds.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var d in ds.EnumerateArray())
                        {
                            field.ManualDigits.Add(new Rect(
                                d.GetProperty("x").GetInt32(),
                                d.GetProperty("y").GetInt32(),
                                d.GetProperty("w").GetInt32(),
                                d.GetProperty("h").GetInt32()
                            ));
                        }
                    }
                    // IsSymbol is not stored in the JSON but derived from the format, so a field
                    // reads as ON/OFF exactly when its format is "Symbols".
                    field.IsSymbol = field.TimeFormat == "Symbols";
                    Fields.Add(field);
                }
            }
            return true;
        }
        catch
        {
            // Every exception ends here; callers learn only that the import failed.
            return false;
        }
    }

    // --- Image processing ---

    public Mat Preprocess(Mat warpedBgr)
    {
        // Turns the warped board into the single-channel 0/255 mask that ProcessFields reads. The
        // returned Mat is new and belongs to the caller; an empty input gives an empty Mat.
        if (warpedBgr.Empty()) return new Mat();

        Mat gray = new Mat();
        if (warpedBgr.Channels() == 3)
        {
            if (Config.UseMaxGrayscale)
            {
                // Max(B,G,R) keeps a coloured LED segment at full brightness,
                // where the weighted gray conversion would dim e.g. pure red.
                Cv2.Split(warpedBgr, out var bgrPlanes);
                // The three planes from Split are disposed once the maximum has been taken.
                using (bgrPlanes[0]) using (bgrPlanes[1]) using (bgrPlanes[2])
                {
                    Cv2.Max(bgrPlanes[0], bgrPlanes[1], gray);
                    Cv2.Max(gray, bgrPlanes[2], gray);
                }
            }
            else
            {
                Cv2.CvtColor(warpedBgr, gray, ColorConversionCodes.BGR2GRAY);
            }
        }
        else
        {
            // Single-channel input is copied, so the in-place steps below never touch the caller's
            // image.
            gray = warpedBgr.Clone();
        }

        if (Config.InvertColors)
        {
            Cv2.BitwiseNot(gray, gray);
        }

        if (Config.AutoThreshold)
        {
            // Auto mode derives per-field thresholds instead of using the
            // fixed black/white levels below.
            ApplyItalicCorrection(gray);
            // The using declaration disposes the intermediate gray image after
            // BuildAutoThresholdBinary has written its result into a separate Mat.
            using var stageGray = gray;
            return BuildAutoThresholdBinary(gray);
        }

        // Levels are kept in order with at least 5 steps between them, so the stretch below never
        // divides by zero.
        int black = Math.Clamp(Config.BlackLevel, 0, 250);
        int white = Math.Clamp(Config.WhiteLevel, black + 5, 255);

        // Normalize intensity
        if (black > 0 || white < 255)
        {
            // Linear stretch that maps black to 0 and white to 255, saturating outside that range.
            // With black 40 and white 200, scale is 255 / 160 = 1.59375 and beta is -63.75, so 40
            // becomes 0, 120 lands near 128, and anything above 200 stays 255.
            double scale = 255.0 / Math.Max(1, white - black);
            double beta = -black * scale;
            gray.ConvertTo(gray, MatType.CV_8UC1, scale, beta);
        }

        // A morphological close with an elliptic kernel of side 2n + 1 (n = 1 gives 3 x 3) fills
        // small gaps between bright dots or segments before erosion and dilation.
        if (Config.PixelConnectivity > 0)
        {
            int k = Config.PixelConnectivity * 2 + 1;
            using var el = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(k, k));
            Cv2.MorphologyEx(gray, gray, MorphTypes.Close, el);
        }

        // Erosion then dilation, each with a square kernel of side 2n + 1; they run in this fixed
        // order, and each only when its level is positive.
        if (Config.ErodeLevel > 0)
        {
            int k = Config.ErodeLevel * 2 + 1;
            using var el = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(k, k));
            Cv2.Erode(gray, gray, el);
        }
        if (Config.DilateLevel > 0)
        {
            int k = Config.DilateLevel * 2 + 1;
            using var el = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(k, k));
            Cv2.Dilate(gray, gray, el);
        }

        // In fixed mode the shear runs after the morphology and before thresholding; in auto mode
        // it runs directly on the gray image.
        ApplyItalicCorrection(gray);

        // The fixed threshold never drops below 60, whatever BinaryThresholdFloor says; pixels
        // above it become 255.
        Cv2.Threshold(gray, gray, Math.Max(Config.BinaryThresholdFloor, 60), 255, ThresholdTypes.Binary);
        return gray;
    }

    /// <summary>
    /// Shears the image horizontally in place. Every row y is shifted by shear * (y - rows / 2), so
    /// the middle row stays put. ItalicCorrection 2 on a 48-row image gives shear -0.07: the top
    /// row moves +1.68 px in x and the bottom row -1.68 px. Pixels pulled in from outside are
    /// black, and zero skips the warp.
    /// </summary>
    private void ApplyItalicCorrection(Mat gray)
    {
        if (Config.ItalicCorrection == 0) return;
        double shear = -Config.ItalicCorrection * 0.035;
        using var m = new Mat(2, 3, MatType.CV_64FC1);
        m.Set(0, 0, 1.0);
        m.Set(0, 1, shear);
        m.Set(0, 2, -shear * gray.Rows * 0.5);
        m.Set(1, 0, 0.0);
        m.Set(1, 1, 1.0);
        m.Set(1, 2, 0.0);
        Cv2.WarpAffine(gray, gray, m, gray.Size(), InterpolationFlags.Linear,
            BorderTypes.Constant, Scalar.All(0));
    }

    /// <summary>
    /// Builds the auto-mode mask: a global Otsu threshold first, then each field box re-thresholded
    /// in place. Otsu alone combines with the plain binary type, so the 0 threshold argument is
    /// ignored. Pixels outside every box, and boxes under 4 px, keep the Otsu result; where boxes
    /// overlap, the later one in Fields wins.
    /// </summary>
    private Mat BuildAutoThresholdBinary(Mat gray)
    {
        var binary = new Mat();
        // Global Otsu as the base; each field's boxes are then re-thresholded
        // individually.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu);

        foreach (var field in Fields)
        {
            foreach (var roi in field.Regions.Concat(field.ManualDigits))
            {
                var rect = ClampRect(roi, gray.Size());
                if (rect.Width < 4 || rect.Height < 4) continue;
                // Both Mats are views that share pixels with gray and binary, so ThresholdFieldRoi
                // writes straight into the returned mask.
                using var grayRoi = new Mat(gray, rect);
                using var binRoi = new Mat(binary, rect);
                ThresholdFieldRoi(grayRoi, binRoi);
            }
        }

        return binary;
    }

    /// <summary>Per-box auto thresholding from the histogram: the cut lies a
    /// configurable fraction of the way from the median towards the bright
    /// (or, for dark digits on a bright panel, the dark) percentile. Boxes
    /// without enough contrast are cleared.</summary>
    private unsafe void ThresholdFieldRoi(Mat grayRoi, Mat binaryRoi)
    {
        // 256-bin histogram on the stack. Ptr(y) follows the parent's row stride, so reading a
        // view narrower than the image works.
        Span<int> hist = stackalloc int[256];
        for (int y = 0; y < grayRoi.Rows; y++)
        {
            byte* row = (byte*)grayRoi.Ptr(y).ToPointer();
            for (int x = 0; x < grayRoi.Cols; x++) hist[row[x]]++;
        }
        int total = grayRoi.Rows * grayRoi.Cols;
        // The 0.5 % and 99.5 % percentiles stand in for the darkest and brightest levels while
        // ignoring a few outlier pixels.
        int darkLevel = PercentileFromHistogram(hist, total, 0.005);
        int mid = PercentileFromHistogram(hist, total, 0.50);
        int brightLevel = PercentileFromHistogram(hist, total, 0.995);
        // Strength is kept between 0.1 and 0.98, so the cut never lands exactly on the median or
        // on the extreme percentile.
        double strength = Math.Clamp(Config.AutoThresholdStrength, 0.1, 0.98);
        // Dark digits on a bright panel: threshold inverted below the median.
        if (Config.FieldAutoInvert && mid - darkLevel > brightLevel - mid
            && mid - darkLevel >= Config.AutoThresholdMinContrast)
        {
            // Example: dark 20, median 200, bright 230 and strength 0.5 give a dark tail of 180
            // against a bright tail of 30, so this branch runs with cut 200 - 0.5 * 180 = 110;
            // BinaryInv makes pixels at or below 110 white.
            double cut = mid - strength * (mid - darkLevel);
            Cv2.Threshold(grayRoi, binaryRoi, cut, 255, ThresholdTypes.BinaryInv);
            JoinDotMatrix(binaryRoi);
        }
        else if (brightLevel - mid >= Config.AutoThresholdMinContrast)
        {
            // Example: dark 10, median 30, bright 220 and strength 0.5 give cut 30 + 0.5 * 190 =
            // 125; pixels above 125 become white.
            double cut = mid + strength * (brightLevel - mid);
            Cv2.Threshold(grayRoi, binaryRoi, cut, 255, ThresholdTypes.Binary);
            JoinDotMatrix(binaryRoi);
        }
        else
        {
            // With too little spread on either side the box is blanked, so an unlit panel reads as
            // empty instead of as noise.
            binaryRoi.SetTo(Scalar.All(0));
        }
    }

    /// <summary>CLOSE only when most contours are small dots of about the same
    /// size (an LED dot matrix), so the dots join into strokes.</summary>
    private static void JoinDotMatrix(Mat binaryRoi)
    {
        // Contours are found on a copy; the close below then writes back into the caller's view.
        using var before = binaryRoi.Clone();
        Cv2.FindContours(before, out var contours, out _,
            RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // Fewer than 12 blobs is not treated as a dot matrix.
        if (contours.Length < 12) return;
        var sizes = contours
            .Select(c => { var r = Cv2.BoundingRect(c); return Math.Max(r.Width, r.Height); })
            .OrderBy(s => s).ToList();
        // Each blob's size is its larger bounding-box side, and the median of the sorted sizes is
        // taken as the dot size.
        int median = sizes[sizes.Count / 2];
        // Dots must be at least 2 px and smaller than a fifth of the box height.
        if (median < 2 || median * 5 > binaryRoi.Rows) return;
        // At least 80 % of the blobs must lie between 0.6 and 1.5 times the median, so nearly all
        // are about one size.
        if (sizes.Count(s => s >= median * 0.6 && s <= median * 1.5) < sizes.Count * 0.8) return;
        // The kernel side is twice the dot size plus one, kept between 3 and a fifth of the box
        // height. Forty 3 px dots in a 60-row box give a 7 x 7 kernel; the upper limit there is
        // 12.
        int k = Math.Clamp(median * 2 + 1, 3, Math.Max(3, binaryRoi.Rows / 5));
        using var kern = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(k, k));
        Cv2.MorphologyEx(binaryRoi, binaryRoi, MorphTypes.Close, kern);
    }

    /// <summary>
    /// Returns the smallest grey value whose running count exceeds total * fraction (truncated).
    /// With 1000 pixels and fraction 0.005 the limit is 5, so the result is the first value where
    /// the running count reaches 6. It returns 255 only if the counts never pass the limit.
    /// </summary>
    private static int PercentileFromHistogram(Span<int> histogram, int total, double fraction)
    {
        long need = (long)(total * fraction);
        long accumulated = 0;
        for (int value = 0; value < histogram.Length; value++)
        {
            accumulated += histogram[value];
            if (accumulated > need) return value;
        }
        return 255;
    }

    /// <summary>FNV-1a hash over each box's rect and binary content (every
    /// second pixel in both axes). Used to skip OCR while a field's pixels
    /// are unchanged.</summary>
    private static unsafe ulong ComputeFieldBinaryChecksum(Mat binaryImg, DratebexFieldRegion field)
    {
        // The clamped rectangle is hashed along with the pixels, so moving or resizing a box
        // changes the result even over identical pixels. The pointer walk reads one byte per
        // column, which fits the single-channel 8-bit mask.
        ulong hash = 14695981039346656037UL;
        int cols = binaryImg.Cols;
        int rows = binaryImg.Rows;
        long step = binaryImg.Step();
        byte* pData = binaryImg.DataPointer;
        foreach (var roi in field.Regions)
        {
            var rect = ClampRect(roi, new Size(cols, rows));
            hash = (hash ^ (ulong)rect.X) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Y) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Width) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Height) * 1099511628211UL;
            // Rows and columns are stepped by two from the box's top-left corner, so a change
            // confined to skipped pixels leaves the hash unchanged.
            for (int ry = rect.Top; ry < rect.Bottom; ry += 2)
            {
                byte* row = pData + ry * step;
                for (int rx = rect.Left; rx < rect.Right; rx += 2)
                    hash = (hash ^ row[rx]) * 1099511628211UL;
            }
        }
        // Manual digit boxes are hashed after the regions, with the same scheme.
        foreach (var roi in field.ManualDigits)
        {
            var rect = ClampRect(roi, new Size(cols, rows));
            hash = (hash ^ (ulong)rect.X) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Y) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Width) * 1099511628211UL;
            hash = (hash ^ (ulong)rect.Height) * 1099511628211UL;
            for (int ry = rect.Top; ry < rect.Bottom; ry += 2)
            {
                byte* row = pData + ry * step;
                for (int rx = rect.Left; rx < rect.Right; rx += 2)
                    hash = (hash ^ row[rx]) * 1099511628211UL;
            }
        }
        // Zero is reserved to mean "no checksum", the value NudgeBoxes and TeachField write, so a
        // zero hash is reported as 1.
        return hash != 0 ? hash : 1UL;
    }

    /// <summary>
    /// Reads every field from the binary mask and returns the published value per field name. For
    /// each field it either reuses the cached candidate when the checksum matches, or crops the
    /// regions and manual boxes, recognizes their glyphs, interprets the joined text and feeds it
    /// to the stabilizer. The annotated outputs are always new Mats owned by the caller, empty when
    /// renderAnnotations is false. binaryImg should be the mask Preprocess built for the same
    /// Fields, since auto thresholds cover only those boxes.
    /// </summary>
    public Dictionary<string, string> ProcessFields(
        Mat warpedBgr,
        Mat binaryImg,
        string? selectedFieldName,
        Rect? activeDragRect,
        out Mat annotatedWarpedBgr,
        out Mat annotatedBinaryBgr,
        bool renderAnnotations = true,
        long? nowMs = null,
        long? frameNumber = null)
    {
        // Injectable clock so the stabilizer can be driven from tests
        // without wall-clock waits.
        long now = nowMs ?? Environment.TickCount64;
        annotatedWarpedBgr = renderAnnotations ? warpedBgr.Clone() : new Mat();
        annotatedBinaryBgr = new Mat();
        // An empty mask returns no values at all and leaves every field's state untouched.
        if (binaryImg.Empty()) return new Dictionary<string, string>();

        // Overlays are only drawn when requested.
        if (renderAnnotations)
            Cv2.CvtColor(binaryImg, annotatedBinaryBgr, ColorConversionCodes.GRAY2BGR);

        var results = new Dictionary<string, string>();

        foreach (var field in Fields)
        {
            // The selected field is drawn in a highlight colour with thicker lines and full resize
            // handles.
            bool isSelected = string.Equals(field.Name, selectedFieldName, StringComparison.OrdinalIgnoreCase);
            var boxColor = isSelected ? new Scalar(11, 158, 245) : new Scalar(212, 182, 6);
            int thickness = isSelected ? 2 : 1;

            // A field without any boxes shows the no-digits text, gets confidence 0 and is left
            // out of the returned dictionary.
            if (!field.HasAnyBoxes)
            {
                field.LastValidValue = I18nService.T("ocr.no_digits");
                field.LastConfidence = 0.0;
                field.CheckAndNotifyBoxSummary();
                continue;
            }

            // --- OCR cache ---------------------------------------------
            // While the field's binary pixels are unchanged since the last
            // read, skip OCR: re-feed the previous candidate to the
            // stabilizer and only redraw the overlays.
            ulong binarySig = ComputeFieldBinaryChecksum(binaryImg, field);
            // The cache path needs a matching checksum and a published value that is neither empty
            // nor starts with '['; such a value always forces a fresh read.
            if (binarySig == field.LastBinaryChecksum
                && !string.IsNullOrEmpty(field.LastValidValue)
                && !field.LastValidValue.StartsWith("["))
            {
                // The stabilizer still runs with the previous candidate so its hold timers advance
                // with now; the value returned below is read after this call and may have changed.
                FieldValueStabilizer.Apply(field, field.LastCandidate, now, Config, frameNumber);
                if (renderAnnotations)
                {
                    foreach (var rect in field.Regions)
                    {
                        var r = ClampRect(rect, binaryImg.Size());
                        if (r.Width < 8 || r.Height < 8) continue;
                        DrawInteractiveBoxOverlay(annotatedWarpedBgr, r,
                            field.DisplayName, boxColor, thickness, isSelected, field.ReadState);
                        DrawInteractiveBoxOverlay(annotatedBinaryBgr, r,
                            field.DisplayName, boxColor, thickness, isSelected, field.ReadState);
                    }
                    foreach (var d in field.AutoSegmentedDigits)
                    {
                        Cv2.Rectangle(annotatedWarpedBgr, d, new Scalar(129, 185, 16), 1);
                        Cv2.Rectangle(annotatedBinaryBgr, d, new Scalar(129, 185, 16), 2);
                    }
                    // Manual boxes are numbered left to right, matching the order in which they
                    // are read.
                    var orderedManualDigits = field.ManualDigits.OrderBy(d => d.X).ToList();
                    for (int di = 0; di < orderedManualDigits.Count; di++)
                    {
                        var r = ClampRect(orderedManualDigits[di], binaryImg.Size());
                        if (r.Width < 5 || r.Height < 8) continue;
                        string label = field.IsSymbol ? (field.DisplayName ?? "") : $"{field.DisplayName} #{di + 1}";
                        DrawInteractiveBoxOverlay(annotatedWarpedBgr, r,
                            label, boxColor, thickness, isSelected, field.ReadState);
                        DrawInteractiveBoxOverlay(annotatedBinaryBgr, r,
                            label, boxColor, thickness, isSelected, field.ReadState);
                    }
                }
                results[field.Name] = field.LastValidValue;
                continue;
            }

            // The new checksum is stored before reading, so the next identical frame takes the
            // cache path.
            field.LastBinaryChecksum = binarySig;

            // minFieldConfidence starts at 1 and only falls; symbol boxes never lower it.
            string currentFieldStr = "";
            bool hasDecimal = false;
            double totalConfidence = 0.0;
            double minFieldConfidence = 1.0;
            int countDigits = 0;
            bool lostDigit = false;

            // Digit boxes are rebuilt on every full read. Slots.MatchLayout runs before the
            // regions are read, and HasLostDigit and Learn use the boxes collected below.
            field.AutoSegmentedDigits.Clear();
            field.Slots.MatchLayout(field);
            for (int rIdx = 0; rIdx < field.Regions.Count; rIdx++)
            {
                var bbox = ClampRect(field.Regions[rIdx], binaryImg.Size());
                // Regions clamped to under 8 px in either direction are skipped.
                if (bbox.Width < 8 || bbox.Height < 8) continue;

                if (renderAnnotations)
                {
                    DrawInteractiveBoxOverlay(annotatedWarpedBgr, bbox, field.DisplayName, boxColor, thickness, isSelected, field.ReadState);
                    DrawInteractiveBoxOverlay(annotatedBinaryBgr, bbox, field.DisplayName, boxColor, thickness, isSelected, field.ReadState);
                }

                // Cloned because the inversion below works in place and must not alter the shared
                // mask that later fields and the overlay use.
                using var crop = new Mat(binaryImg, bbox).Clone();

                // Auto-invert sections
                double pixelRatio = (double)Cv2.CountNonZero(crop) / Math.Max(1, crop.Rows * crop.Cols);
                // A crop more than 58 % lit is taken as dark digits on a lit background and
                // inverted.
                if (Config.FieldAutoInvert && pixelRatio > 0.58)
                {
                    Cv2.BitwiseNot(crop, crop);
                }

                Cv2.FindContours(crop, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                // Glyphs come back sorted by x, so characters join left to right within each
                // region, and regions join in list order.
                var segmentedChars = SegmentDigitsByXOverlap(contours, crop.Size());

                if (field.RecognizeDelimiters)
                {
                    // Decimal detection is ORed over all regions, so one dot in any region marks
                    // the whole field.
                    hasDecimal |= HasDecimalPointBetweenDigits(contours, segmentedChars);
                }

                // Map segments back to absolute coordinates for drawing
                var absoluteRects = new List<Rect>(segmentedChars.Count);
                foreach (var localRect in segmentedChars)
                {
                    var absRect = new Rect(bbox.X + localRect.X, bbox.Y + localRect.Y, localRect.Width, localRect.Height);
                    field.AutoSegmentedDigits.Add(absRect);
                    absoluteRects.Add(absRect);
                    if (renderAnnotations)
                    {
                        Cv2.Rectangle(annotatedWarpedBgr, absRect, new Scalar(129, 185, 16), 1);
                        Cv2.Rectangle(annotatedBinaryBgr, absRect, new Scalar(129, 185, 16), 2);
                    }

                    using var charCrop = new Mat(crop, localRect);
                    // Every recognized character, '?' included, is appended, and its confidence
                    // counts towards both the average and the minimum.
                    var (parsedChar, confidence) = RecognizeDigit(field, charCrop);

                    currentFieldStr += parsedChar;
                    totalConfidence += confidence;
                    minFieldConfidence = Math.Min(minFieldConfidence, confidence);
                    countDigits++;
                }

                // Checked per region against the positions just found; any region losing a digit
                // marks the field.
                lostDigit |= field.Slots.HasLostDigit(crop, bbox, absoluteRects);
            }

            // Handle manually placed digit boxes
            var orderedDigits = field.ManualDigits.OrderBy(d => d.X).ToList();
            // Collects the manual boxes' characters separately; a blank box contributes a space
            // that is resolved after the loop.
            var manualDigitText = "";

            for (int i = 0; i < orderedDigits.Count; i++)
            {
                var bbox = ClampRect(orderedDigits[i], binaryImg.Size());
                if (bbox.Width < 5 || bbox.Height < 8) continue;

                if (renderAnnotations)
                {
                    string fontLabel = field.IsSymbol ? (field.DisplayName ?? "") : $"{field.DisplayName} #{i + 1}";
                    DrawInteractiveBoxOverlay(annotatedWarpedBgr, bbox, fontLabel, boxColor, thickness, isSelected, field.ReadState);
                    DrawInteractiveBoxOverlay(annotatedBinaryBgr, bbox, fontLabel, boxColor, thickness, isSelected, field.ReadState);
                }

                using var crop = new Mat(binaryImg, bbox).Clone();
                double pixelRatio = (double)Cv2.CountNonZero(crop) / Math.Max(1, crop.Rows * crop.Cols);

                // Symbol boxes are read as lit or not: over 15 % of pixels set gives "ON",
                // otherwise "OFF", with a fixed confidence of 0.99 and no inversion.
                if (field.IsSymbol)
                {
                    currentFieldStr += pixelRatio > 0.15 ? "ON" : "OFF";
                    totalConfidence += 0.99;
                    countDigits++;
                    continue;
                }

                // After inversion the fill ratio is flipped too, so the blank test below measures
                // lit digit pixels.
                if (Config.FieldAutoInvert && pixelRatio > 0.58)
                {
                    Cv2.BitwiseNot(crop, crop);
                    pixelRatio = 1.0 - pixelRatio;
                }

                // Under 3 % lit counts as an unlit digit position.
                if (pixelRatio < BlankDigitFill)
                {
                    manualDigitText += " ";
                    continue;
                }

                Cv2.FindContours(crop, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var segDigits = SegmentDigitsByXOverlap(contours, crop.Size());

                // The largest segment by area is taken as the glyph; with no segment the whole box
                // is used.
                var charRect = segDigits.Count > 0 ? segDigits.OrderByDescending(c => c.Width * c.Height).First() : new Rect(0, 0, crop.Cols, crop.Rows);
                using var finalChar = new Mat(crop, ClampRect(charRect, crop.Size()));

                var (parsed, sliceConf) = RecognizeDigit(field, finalChar);

                manualDigitText += parsed;
                totalConfidence += sliceConf;
                minFieldConfidence = Math.Min(minFieldConfidence, sliceConf);
                countDigits++;
            }

            // Leading blanks are dropped; any blank after the first digit is removed and the text
            // is marked with "?". Boxes reading " 5 7" give "57?", "  7" gives "7", and "7 " gives
            // "7?".
            if (manualDigitText.Length > 0)
            {
                var trimmed = manualDigitText.TrimStart(' ');
                currentFieldStr += trimmed.Contains(' ') ? trimmed.Replace(" ", "") + "?" : trimmed;
            }

            // Feed the raw reading to the clock-unit tracker.
            if (!field.IsSymbol)
                field.ClockUnit.Observe(currentFieldStr, now);

            // A lost digit slot marks the reading as uncertain.
            if (lostDigit)
            {
                currentFieldStr += "?";
            }

            // Symbol fields skip interpretation and publish the raw ON/OFF string; the others go
            // through FieldValueInterpreter with the decimal flag and the last published value.
            string parsedResult = field.IsSymbol
                ? currentFieldStr
                : FieldValueInterpreter.Interpret(field, currentFieldStr, hasDecimal, field.LastValidValue);
            // Learn the slot layout only from readings that are sure on every
            // slot.
            if (parsedResult != null && !field.IsSymbol
                && minFieldConfidence >= SureDigitConfidence
                && field.AutoSegmentedDigits.Count > 0)
            {
                field.Slots.Learn(field.AutoSegmentedDigits);
            }
            // The candidate kept here is what the cache path re-feeds to the stabilizer on
            // unchanged frames.
            field.LastCandidate = parsedResult;
            // With no glyphs read, the minimum confidence defaults to 1.0.
            field.LastCandidateMinConfidence = countDigits > 0 ? minFieldConfidence : 1.0;

            // Stability gate decides what gets published.
            FieldValueStabilizer.Apply(field, parsedResult, now, Config, frameNumber);
            // Average confidence as a percentage with one decimal: glyphs at 0.99 and 0.75 give
            // 87.0.
            field.LastConfidence = countDigits > 0 ? Math.Round(totalConfidence / countDigits * 100.0, 1) : 0.0;

            field.CheckAndNotifyBoxSummary();

            // The value returned is whatever the stabilizer published, not necessarily this
            // frame's candidate.
            results[field.Name] = field.LastValidValue;
        }

        // Selection sizing rect
        if (renderAnnotations && activeDragRect.HasValue && activeDragRect.Value.Width > 2 && activeDragRect.Value.Height > 2)
        {
            var r = ClampRect(activeDragRect.Value, annotatedWarpedBgr.Size());
            Cv2.Rectangle(annotatedWarpedBgr, r, new Scalar(0, 215, 255), 2);
            Cv2.Rectangle(annotatedBinaryBgr, r, new Scalar(0, 215, 255), 2);

            DrawCrispBadge(annotatedWarpedBgr, $"{r.Width} × {r.Height}", r.X, Math.Max(2, r.Y - 22), new Scalar(0, 215, 255));
        }

        return results;
    }

    /// <summary>
    /// Decides whether the field shows a decimal point: a small mark lying in a gap between
    /// segmented digits, low in the digit band. digits must be sorted by x, as
    /// SegmentDigitsByXOverlap returns them.
    /// </summary>
    private static bool HasDecimalPointBetweenDigits(Point[][] contours, List<Rect> digits)
    {
        if (digits.Count < 2) return false;
        int digitTop = digits.Min(d => d.Top);
        int digitHeight = digits.Max(d => d.Bottom) - digitTop;
        if (digitHeight <= 0) return false;

        int lowMarks = 0;
        int highMarks = 0;
        foreach (var contour in contours)
        {
            var r = Cv2.BoundingRect(contour);
            // Marks larger than a quarter of the digit height in either direction are digits or
            // strokes, and marks under 3 px are treated as noise.
            if (r.Height > digitHeight * 0.25 || r.Width > digitHeight * 0.25) continue;
            if (r.Width < 3 || r.Height < 3) continue;

            var centerX = r.X + r.Width / 2;
            bool betweenDigits = digits.Any(d => centerX >= d.Left && centerX <= d.Right);
            if (betweenDigits) continue;
            // The mark must lie after the first digit and before the last, so a trailing dot is
            // not counted.
            bool afterFirstDigit = centerX >= digits[0].Right;
            bool beforeLastDigit = centerX <= digits[^1].Left;
            if (!afterFirstDigit || !beforeLastDigit) continue;

            // Vertical position relative to the digit band: with the band from y 10 to 60, a mark
            // centred at y 52 gives (52 - 10) / 50 = 0.84 and counts as low. Positions between 0.6
            // and 0.7 are ignored.
            var relativeCenterY = (r.Y + r.Height / 2.0 - digitTop) / digitHeight;
            if (relativeCenterY > 0.7) lowMarks++;
            else if (relativeCenterY < 0.6) highMarks++;
        }

        // Exactly one low mark and no high mark is a decimal point; a colon has a high dot as
        // well, so it is rejected.
        return lowMarks == 1 && highMarks == 0;
    }

    /// <summary>
    /// Turns contours into per-glyph boxes. Small contours are dropped, and boxes that overlap in x
    /// are merged until none do, which joins the separate segments of one 7-segment digit. Boxes
    /// that are too short are then discarded and overly wide ones split in two. The result is
    /// sorted by x in the crop's coordinates.
    /// </summary>
    private static List<Rect> SegmentDigitsByXOverlap(Point[][] contours, Size roiSize)
    {
        var rawRects = new List<Rect>();
        // Keep contours reaching 15% of the box height in either dimension.
        double minW = Math.Max(4.0, roiSize.Height * 0.15);
        // Both thresholds are taken from the box height.
        double minH = Math.Max(4.0, roiSize.Height * 0.15);

        foreach (var c in contours)
        {
            var r = Cv2.BoundingRect(c);
            // A near-full-width contour at most 6 px tall, such as a line along the box edge, is
            // skipped.
            if (r.Width >= roiSize.Width * 0.96 && r.Height <= 6) continue;
            if (r.Width >= minW || r.Height >= minH)
            {
                rawRects.Add(r);
            }
        }

        // Each merge restarts the scan, so the loop ends only when no pair overlaps horizontally.
        bool merged = true;
        while (merged)
        {
            merged = false;
            for (int i = 0; i < rawRects.Count; i++)
            {
                for (int j = i + 1; j < rawRects.Count; j++)
                {
                    var a = rawRects[i];
                    var b = rawRects[j];
                    // A negative overlap is the gap between the boxes; -1 means a one-pixel gap.
                    int overlapWidth = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                    // A gap of up to one pixel still counts, so segments split by a 1 px seam join
                    // into one digit.
                    bool isXOverlapping = overlapWidth >= -1;
                    if (isXOverlapping)
                    {
                        int newX = Math.Min(a.Left, b.Left);
                        int newY = Math.Min(a.Top, b.Top);
                        int newRight = Math.Max(a.Right, b.Right);
                        int newBottom = Math.Max(a.Bottom, b.Bottom);

                        // The merged box is the union, so anything stacked above or below joins
                        // the same glyph.
                        rawRects[i] = new Rect(newX, newY, newRight - newX, newBottom - newY);
                        rawRects.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
                if (merged) break;
            }
        }

        // Split over-wide pairs
        var splitRects = new List<Rect>();
        // Boxes under 42 % of the crop height are dropped here, which also discards decimal points
        // and colon dots.
        foreach (var r in rawRects.OrderBy(s => s.X))
        {
            // Drop short or very thin fragments.
            if (r.Height < roiSize.Height * 0.42 || r.Width < 3) continue;
            // A box wider than 1.05 times its height is split at the middle, with a one-pixel gap
            // on each side. A 60 x 50 box at x 10 becomes boxes at x 10 and x 41, each 29 px wide.
            double aspect = (double)r.Width / r.Height;
            if (aspect > 1.05)
            {
                // Two round digits plus thin stroke gap -> two columns
                int mid = r.Width / 2;
                splitRects.Add(new Rect(r.X, r.Y, mid - 1, r.Height));
                splitRects.Add(new Rect(r.X + mid + 1, r.Y, r.Width - mid - 1, r.Height));
            }
            else
            {
                splitRects.Add(r);
            }
        }
        return splitRects;
    }

    /// <summary>
    /// Rendered badges keyed by text, accent colour and read state, shared by all engine instances.
    /// It is emptied completely once it holds more than 256 entries, before the new badge is added.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, CachedBadgeBitmap> _badgeCache = new();

    private sealed class CachedBadgeBitmap
    {
        // Built only when a badge is first drawn, so the engine's other statics load where WPF is absent.
        public static readonly System.Windows.Media.Typeface BadgeTypeface =
            new(new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.SemiBold,
                System.Windows.FontStretches.Normal);
        /// <summary>
        /// Premultiplied BGRA pixels as copied from the Pbgra32 bitmap, row after row with no
        /// padding.
        /// </summary>
        public required byte[] BgraPixels;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Draws a rounded label with an optional status dot into a CV_8UC3 image at (x, y), clamped to
    /// stay 1 px inside the image. Other image types, empty images and blank text draw nothing. The
    /// badge bitmap is rendered once with WPF and then reused from _badgeCache.
    /// </summary>
    public static unsafe void DrawCrispBadge(Mat dstBgr, string text, int x, int y, Scalar accentBgr, FieldReadState readState = FieldReadState.Unknown)
    {
        // Draws a WPF-rendered label badge (cached per text, colour and state)
        // alpha-blended into the BGR image.
        if (dstBgr.Empty() || dstBgr.Type() != MatType.CV_8UC3 || string.IsNullOrWhiteSpace(text)) return;

        // The key truncates the colour channels to integers, so colours differing only in
        // fractions share a badge.
        string cacheKey = $"{text}|{(int)accentBgr.Val0},{(int)accentBgr.Val1},{(int)accentBgr.Val2}|{(int)readState}";
        if (!_badgeCache.TryGetValue(cacheKey, out var cached))
        {
            var ft = new System.Windows.Media.FormattedText(text,
                System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, CachedBadgeBitmap.BadgeTypeface, 12,
                System.Windows.Media.Brushes.White, 1.0);

            bool showDot = readState != FieldReadState.Unknown;
            const int dotSlot = 13;
            const int pad = 7;
            const int vpad = 3;
            // Width is the text plus 7 px padding on each side plus a 13 px slot when the dot is
            // shown, at least 18; height is the text plus 3 px above and below, at least 16.
            int w = Math.Max(18, (int)System.Math.Ceiling(ft.Width) + pad * 2 + (showDot ? dotSlot : 0));
            int h = Math.Max(16, (int)System.Math.Ceiling(ft.Height) + vpad * 2);

            var vis = new System.Windows.Media.DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                var bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(228, 10, 14, 24));
                // The accent arrives in BGR order and is swapped to RGB for WPF.
                var bd = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(245, (byte)accentBgr.Val2, (byte)accentBgr.Val1, (byte)accentBgr.Val0)), 1.2);
                dc.DrawRoundedRectangle(bg, bd, new System.Windows.Rect(0.6, 0.6, w - 1.2, h - 1.2), 4, 4);

                if (showDot)
                {
                    // Each of the three known read states gets its own dot colour, other states a
                    // fallback colour; Unknown draws no dot at all.
                    var dotColor = readState switch
                    {
                        FieldReadState.Stable => System.Windows.Media.Color.FromRgb(34, 197, 94),
                        FieldReadState.Changing => System.Windows.Media.Color.FromRgb(250, 204, 21),
                        FieldReadState.Uncertain => System.Windows.Media.Color.FromRgb(239, 68, 68),
                        _ => System.Windows.Media.Color.FromRgb(100, 116, 139),
                    };
                    dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(dotColor), null,
                        new System.Windows.Point(pad + 4, h * 0.5), 4.2, 4.2);
                }

                dc.DrawText(ft, new System.Windows.Point(pad + (showDot ? dotSlot : 0), vpad - 0.5));
            }

            // Rendered at 96 DPI, so one WPF unit is one pixel.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(vis);
            var bytes = new byte[w * h * 4];
            rtb.CopyPixels(bytes, w * 4, 0);
            cached = new CachedBadgeBitmap { BgraPixels = bytes, Width = w, Height = h };
            if (_badgeCache.Count > 256) _badgeCache.Clear();
            _badgeCache[cacheKey] = cached;
        }

        int cols = dstBgr.Cols, rows = dstBgr.Rows;
        // If the badge is larger than the image, the clamp puts it at 1, and the per-pixel checks
        // below skip whatever falls outside.
        int px = Math.Clamp(x, 1, Math.Max(1, cols - cached.Width - 1));
        int py = Math.Clamp(y, 1, Math.Max(1, rows - cached.Height - 1));
        byte* dst = dstBgr.DataPointer;
        long dstStep = dstBgr.Step();
        byte[] src = cached.BgraPixels;
        int bw = cached.Width, bh = cached.Height;
        for (int yy = 0; yy < bh; yy++)
        {
            int y2 = py + yy;
            if (y2 < 0 || y2 >= rows) continue;
            byte* rowDst = dst + y2 * dstStep;
            int rowSrc = yy * bw * 4;
            for (int xx = 0; xx < bw; xx++)
            {
                int x2 = px + xx;
                if (x2 < 0 || x2 >= cols) continue;
                int si = rowSrc + xx * 4;
                byte sb = src[si], sg = src[si + 1], sr = src[si + 2], sa = src[si + 3];
                // Transparent pixels are skipped and opaque ones copied. Partly transparent pixels
                // use the premultiplied over rule, source + destination * (255 - alpha), with >> 8
                // standing in for division by 255. For alpha 128, source 100 and destination 200:
                // 100 + (200 * 127 >> 8) = 100 + 99 = 199.
                if (sa == 0) continue;
                int di = x2 * 3;
                if (sa == 255)
                {
                    rowDst[di] = sb; rowDst[di + 1] = sg; rowDst[di + 2] = sr;
                    continue;
                }
                int invA = 255 - sa;
                rowDst[di]     = (byte)Math.Min(255, sb + ((rowDst[di]     * invA) >> 8));
                rowDst[di + 1] = (byte)Math.Min(255, sg + ((rowDst[di + 1] * invA) >> 8));
                rowDst[di + 2] = (byte)Math.Min(255, sr + ((rowDst[di + 2] * invA) >> 8));
            }
        }
    }

    /// <summary>
    /// Draws a box outline, its label badge and square handles. With drawResizeHandle set (the
    /// selected field) there are eight 6 px handles at the corners and edge midpoints in the
    /// highlight colour; otherwise there are four 4 px corner handles in the box colour.
    /// </summary>
    private static void DrawInteractiveBoxOverlay(Mat img, Rect r, string label, Scalar color, int thickness, bool drawResizeHandle, FieldReadState readState = FieldReadState.Unknown)
    {
        Cv2.Rectangle(img, r, color, thickness, LineTypes.AntiAlias);

        // The label goes 22 px above the box when there is room, otherwise just below it if that
        // fits, otherwise inside the box's top edge.
        int labelY = r.Y >= 24 ? r.Y - 22 : (r.Bottom + 4 <= img.Rows - 22 ? r.Bottom + 4 : r.Y + 3);
        DrawCrispBadge(img, label, r.X, labelY, color, readState);

        int handleSize = drawResizeHandle ? 6 : 4;
        var handleColor = drawResizeHandle ? new Scalar(0, 215, 255) : color;

        int midX = r.X + r.Width / 2, midY = r.Y + r.Height / 2;
        var corners = new List<Point>();
        if (drawResizeHandle)
        {
            corners.Add(new Point(r.Left, r.Top)); corners.Add(new Point(midX, r.Top)); corners.Add(new Point(r.Right, r.Top));
            corners.Add(new Point(r.Right, midY)); corners.Add(new Point(r.Right, r.Bottom)); corners.Add(new Point(midX, r.Bottom)); corners.Add(new Point(r.Left, r.Bottom)); corners.Add(new Point(r.Left, midY));
        }
        else
        {
            corners.Add(new Point(r.Left, r.Top)); corners.Add(new Point(r.Right, r.Top)); corners.Add(new Point(r.Right, r.Bottom)); corners.Add(new Point(r.Left, r.Bottom));
        }

        foreach (var hp in corners)
        {
            var hr = ClampRect(new Rect(hp.X - handleSize / 2, hp.Y - handleSize / 2, handleSize, handleSize), img.Size());
            Cv2.Rectangle(img, hr, handleColor, -1);
        }
    }

    /// <summary>
    /// Routes a glyph to the learned templates when they are usable and to the 7-segment decoder
    /// otherwise; both return a character and a confidence.
    /// </summary>
    private (char digit, double similarity) RecognizeDigit(DratebexFieldRegion field, Mat crop)
    {
        if (!Templates.IsUsable)
        {
            // Without a usable learned set, match against the 7-segment
            // definitions below.
            return RecognizeDigit40x48(crop);
        }
        return Templates.Recognize(crop);
    }

    /// <summary>Learn the digits of a field from a frame the user reads off by
    /// eye: the shown digits are matched to the segmented glyphs in slot
    /// order. Returns the number of glyphs learned, or -1 when the digit
    /// count does not match.</summary>
    public int TeachField(DratebexFieldRegion field, Mat binaryImg, string shownValue)
    {
        // Only ASCII digits count, so "12:34" gives "1234" and four glyphs are expected. Blank
        // text, an empty frame or a symbol field returns -1 before any segmentation.
        string digits = new string((shownValue ?? "").Where(char.IsAsciiDigit).ToArray());
        if (binaryImg.Empty() || digits.Length == 0 || field.IsSymbol) return -1;

        // Glyphs come out in the order ProcessFields reads them, regions first and then manual
        // boxes by x, so the i-th digit of the text labels the i-th glyph.
        var glyphs = SegmentFieldDigits(field, binaryImg);
        try
        {
            // A count mismatch teaches nothing; the glyphs are still disposed in the finally
            // block.
            if (glyphs.Count != digits.Length) return -1;
            for (int i = 0; i < glyphs.Count; i++)
                Templates.Add(digits[i] - '0', glyphs[i]);
            // Force every field to be read again with the new examples.
            foreach (var f in Fields) f.LastBinaryChecksum = 0;
            return glyphs.Count;
        }
        finally
        {
            foreach (var g in glyphs) g.Dispose();
        }
    }

    /// <summary>
    /// Repeats ProcessFields' cropping, inversion and segmentation so the taught glyphs match what
    /// recognition later sees. Each glyph is cloned because its crop is disposed at the end of the
    /// iteration; the caller owns the returned Mats.
    /// </summary>
    private List<Mat> SegmentFieldDigits(DratebexFieldRegion field, Mat binaryImg)
    {
        var chars = new List<Mat>();
        foreach (var roi in field.Regions)
        {
            var bbox = ClampRect(roi, binaryImg.Size());
            if (bbox.Width < 8 || bbox.Height < 8) continue;
            using var crop = new Mat(binaryImg, bbox).Clone();
            double pixelRatio = (double)Cv2.CountNonZero(crop) / Math.Max(1, crop.Rows * crop.Cols);
            if (Config.FieldAutoInvert && pixelRatio > 0.58) Cv2.BitwiseNot(crop, crop);
            Cv2.FindContours(crop, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (var r in SegmentDigitsByXOverlap(contours, crop.Size()))
                chars.Add(new Mat(crop, r).Clone());
        }
        foreach (var roi in field.ManualDigits.OrderBy(d => d.X))
        {
            var bbox = ClampRect(roi, binaryImg.Size());
            if (bbox.Width < 5 || bbox.Height < 8) continue;
            using var crop = new Mat(binaryImg, bbox).Clone();
            double pixelRatio = (double)Cv2.CountNonZero(crop) / Math.Max(1, crop.Rows * crop.Cols);
            if (Config.FieldAutoInvert && pixelRatio > 0.58) { Cv2.BitwiseNot(crop, crop); pixelRatio = 1.0 - pixelRatio; }
            // Unlike ProcessFields, a blank manual box adds no glyph, so the taught text must
            // leave it out.
            if (pixelRatio < BlankDigitFill) continue;
            Cv2.FindContours(crop, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            var segDigits = SegmentDigitsByXOverlap(contours, crop.Size());
            var charRect = segDigits.Count > 0 ? segDigits.OrderByDescending(c => c.Width * c.Height).First() : new Rect(0, 0, crop.Cols, crop.Rows);
            chars.Add(new Mat(crop, ClampRect(charRect, crop.Size())).Clone());
        }

        return chars;
    }

    /// <summary>Segment bit patterns per digit (bit 0 top, 1 top-right,
    /// 2 bottom-right, 3 bottom, 4 bottom-left, 5 top-left, 6 middle);
    /// some digits accept an alternative form.</summary>
    private static readonly int[][] SegmentPatterns =
    {
        new[] { 63 }, new[] { 6 }, new[] { 91 }, new[] { 79 }, new[] { 102 },
        new[] { 109 }, new[] { 125, 124 }, new[] { 7, 39 }, new[] { 127 }, new[] { 111, 103 }
    };

    /// <summary>Standard 7-segment decode. The glyph is resized to the
    /// configured normalized digit size and each segment is tested along its
    /// own stroke band. Ambiguous matches return "?" rather than a guess.</summary>
    private (char digit, double similarity) RecognizeDigit40x48(Mat crop)
    {
        // Very narrow glyphs (width under 0.36 of height) are not decoded by segments. They read
        // as '1' with confidence 0.98 when at least 45 % of the box is lit, otherwise '?'. A 10 x
        // 40 crop has ratio 0.25 and takes this path.
        if ((double)crop.Width / Math.Max(1, crop.Height) < 0.36)
        {
            double ratio = (double)Cv2.CountNonZero(crop) / Math.Max(1, crop.Width * crop.Height);
            return ratio >= 0.45 ? ('1', 0.98) : ('?', 0.0);
        }

        using var resized = new Mat();
        // The glyph is scaled to NormDigitWidth x NormDigitHeight. The band coordinates below are
        // fixed and reach x 40 and y 48, and ClampRect trims any that fall outside a smaller size.
        Cv2.Resize(crop, resized, new Size(Config.NormDigitWidth, Config.NormDigitHeight), 0, 0, InterpolationFlags.Linear);
        // Linear interpolation creates grey edges, so the result is binarised again at 127.
        Cv2.Threshold(resized, resized, 127, 255, ThresholdTypes.Binary);

        // Each segment is tested within its own band: horizontal bands need one row lit across 60
        // % of the band width, vertical bands one column lit across 60 % of the band height.
        bool t = StrokeAlong(resized, 8, 0, 24, 9, horizontal: true);      // top
        bool tr = StrokeAlong(resized, 28, 6, 12, 18, horizontal: false);  // top-right
        bool br = StrokeAlong(resized, 28, 25, 12, 18, horizontal: false); // bottom-right
        bool b = StrokeAlong(resized, 8, 38, 24, 10, horizontal: true);    // bottom
        bool bl = StrokeAlong(resized, 0, 25, 12, 18, horizontal: false);  // bottom-left
        bool tl = StrokeAlong(resized, 0, 6, 12, 18, horizontal: false);   // top-left
        bool m = StrokeAlong(resized, 8, 19, 24, 10, horizontal: true);    // middle

        // Reject glyphs with ink inside the two inner holes, or with a dense
        // segment band whose stroke test failed.
        if (AreaDensity(resized, 12, 9, 16, 10) > 0.25 || AreaDensity(resized, 12, 29, 16, 9) > 0.25)
            return ('?', 0.0);
        if (!t && AreaDensity(resized, 8, 0, 24, 9) > 0.35
            || !tr && AreaDensity(resized, 28, 6, 12, 18) > 0.35
            || !br && AreaDensity(resized, 28, 25, 12, 18) > 0.35
            || !b && AreaDensity(resized, 8, 38, 24, 10) > 0.35
            || !bl && AreaDensity(resized, 0, 25, 12, 18) > 0.35
            || !tl && AreaDensity(resized, 0, 6, 12, 18) > 0.35
            || !m && AreaDensity(resized, 8, 19, 24, 10) > 0.35)
            return ('?', 0.0);

        // Segment flags become a 7-bit mask in SegmentPatterns' bit order. With only the top and
        // both right segments lit, the mask is 1 | 2 | 4 = 7, an exact match for the entry at
        // index 7.
        int mask = (t ? 1 : 0) | (tr ? 2 : 0) | (br ? 4 : 0) | (b ? 8 : 0)
                 | (bl ? 16 : 0) | (tl ? 32 : 0) | (m ? 64 : 0);

        char bestChar = '0';
        int bestDist = 99;
        int bestCount = 0;
        for (int d = 0; d <= 9; d++)
        {
            // Distance is the number of differing segments, taking the closest of a digit's
            // accepted forms; counting the digits that share the best distance detects ties.
            int dist = SegmentPatterns[d].Min(pattern => System.Numerics.BitOperations.PopCount((uint)(mask ^ pattern)));
            if (dist < bestDist) { bestDist = dist; bestChar = (char)('0' + d); bestCount = 1; }
            else if (dist == bestDist) bestCount++;
        }

        // Never guess on a far match or a tie between digits.
        if (bestDist >= 2 || bestCount > 1)
            return ('?', Math.Max(0.0, 1.0 - bestDist * 0.25));

        // An exact pattern gives 0.99 and one differing segment 0.75. A rejection still returns 1
        // - 0.25 * distance, so a tie at distance 1 yields '?' with 0.75.
        return (bestChar, bestDist == 0 ? 0.99 : 0.75);
    }

    /// <summary>
    /// Fraction of lit pixels in a rectangle after clamping to the image; an empty rectangle gives
    /// 0.
    /// </summary>
    private static double AreaDensity(Mat img, int x, int y, int w, int h)
    {
        var r = ClampRect(new Rect(x, y, w, h), img.Size());
        if (r.Width <= 0 || r.Height <= 0) return 0;
        using var roi = new Mat(img, r);
        return (double)Cv2.CountNonZero(roi) / (r.Width * r.Height);
    }

    /// <summary>
    /// Collapses the band into one sum per row (horizontal) or per column (vertical) and checks
    /// whether the strongest line reaches 60 % of the band's length. In a 24 px wide top band, a
    /// row with 15 lit pixels passes (15 &gt;= 14.4) and one with 14 fails.
    /// </summary>
    private static bool StrokeAlong(Mat img, int x, int y, int w, int h, bool horizontal)
    {
        var r = ClampRect(new Rect(x, y, w, h), img.Size());
        if (r.Width <= 0 || r.Height <= 0) return false;
        using var roi = new Mat(img, r);
        using var collapsed = new Mat();
        // Sums are kept as 32-bit integers, so a line of many 255 values does not overflow.
        Cv2.Reduce(roi, collapsed, horizontal ? ReduceDimension.Column : ReduceDimension.Row, ReduceTypes.Sum, (int)MatType.CV_32SC1);
        Cv2.MinMaxLoc(collapsed, out _, out double maxVal);
        int dim = horizontal ? r.Width : r.Height;
        return maxVal / 255.0 >= 0.6 * dim;
    }

    /// <summary>
    /// One-entry cache of the last composited frame and of the parameter string it was built for,
    /// shared by all callers.
    /// </summary>
    private static Mat? _cachedSyntheticArena = null;
    private static string _cachedSyntheticSig = "";

    // -- SELF-CONTAINED TEST HARNESS BUILDS 7-SEG ARENA CAMERA TEST FRAMES --
    public static Mat RenderSyntheticArenaCameraFrame(string gameClock, int homeScore, int awayScore, int shotClock, int period, out Point2f[] trueCorners)
    {
        // trueCorners is the fixed quad the board is warped onto, in top-left, top-right,
        // bottom-right, bottom-left order to match srcCorn below. It is set even when the cached
        // frame is returned.
        trueCorners = new[]
        {
            new Point2f(170f, 58f),
            new Point2f(770f, 90f),
            new Point2f(748f, 428f),
            new Point2f(150f, 398f)
        };
        // A cache hit returns a clone, so callers can modify or dispose the frame without
        // affecting the cache.
        string sig = $"{gameClock}|{homeScore}|{awayScore}|{shotClock}|{period}";
        if (_cachedSyntheticArena != null && !_cachedSyntheticArena.Empty() && sig == _cachedSyntheticSig)
            return _cachedSyntheticArena.Clone();

        // Synthetic render dummy
        using var srcScoreboard = new Mat(340, 600, MatType.CV_8UC3, new Scalar(14, 18, 24));
        Cv2.Rectangle(srcScoreboard, new Rect(2, 2, 596, 336), new Scalar(65, 80, 100), 3);

        // Game clock box (Amber)
        Cv2.Rectangle(srcScoreboard, new Rect(185, 18, 230, 96), new Scalar(8, 10, 14), -1);
        // The panels use the same rectangles as InitializeDefaultFields, so the default fields
        // line up with this board.
        Draw7SegmentString(srcScoreboard, gameClock, new Point(198, 28), 38, 76, new Scalar(0, 215, 255), 8);

        // Left Score (Red)
        Cv2.Rectangle(srcScoreboard, new Rect(22, 132, 155, 102), new Scalar(8, 10, 14), -1);
        // Scores and the shot clock are zero-padded to two digits; values over 99 draw three
        // digits.
        Draw7SegmentString(srcScoreboard, homeScore.ToString("D2"), new Point(38, 144), 48, 78, new Scalar(45, 55, 255), 9);

        // Right Score (Red)
        Cv2.Rectangle(srcScoreboard, new Rect(422, 132, 155, 102), new Scalar(8, 10, 14), -1);
        Draw7SegmentString(srcScoreboard, awayScore.ToString("D2"), new Point(438, 144), 48, 78, new Scalar(45, 55, 255), 9);

        // Shot Clock (Green)
        Cv2.Rectangle(srcScoreboard, new Rect(235, 142, 130, 92), new Scalar(8, 10, 14), -1);
        Draw7SegmentString(srcScoreboard, shotClock.ToString("D2"), new Point(252, 152), 40, 72, new Scalar(60, 235, 60), 8);

        // Period (Cyan)
        Cv2.Rectangle(srcScoreboard, new Rect(255, 250, 90, 68), new Scalar(8, 10, 14), -1);
        // The period is clamped to 1..9 and drawn as a single digit.
        Draw7SegmentDigit(srcScoreboard, Math.Clamp(period, 1, 9), new Rect(282, 258, 34, 52), new Scalar(255, 200, 0), 7);

        // Background dark wall
        var bg = new Mat(540, 960, MatType.CV_8UC3, new Scalar(22, 27, 36));
        for (int x = 0; x < 960; x += 60) Cv2.Line(bg, new Point(x, 0), new Point(x, 540), new Scalar(28, 34, 46), 1);
        for (int y = 0; y < 540; y += 60) Cv2.Line(bg, new Point(0, y), new Point(960, y), new Scalar(28, 34, 46), 1);

        // Warp scoreboard onto camera background
        var srcCorn = new[] { new Point2f(0, 0), new Point2f(srcScoreboard.Cols, 0), new Point2f(srcScoreboard.Cols, srcScoreboard.Rows), new Point2f(0, srcScoreboard.Rows) };
        // The transform maps the 600 x 340 board corners to trueCorners and is disposed in the
        // finally block.
        var m = Cv2.GetPerspectiveTransform(srcCorn, trueCorners);
        try
        {
            Cv2.WarpPerspective(srcScoreboard, bg, m, bg.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
            // Cache the composited arena so an identical request skips the warp.
            _cachedSyntheticArena?.Dispose();
            _cachedSyntheticArena = bg.Clone();
            _cachedSyntheticSig = sig;
            // A fresh build returns bg itself and caches a separate clone of it.
            return bg;
        }
        finally
        {
            m.Dispose();
        }
    }

    /// <summary>
    /// Draws text left to right. ':' and '.' both become two dots at one and two thirds of the
    /// digit height and advance 20 px; digits advance by their width plus 14 px; any other
    /// character is skipped without moving.
    /// </summary>
    private static void Draw7SegmentString(Mat img, string text, Point start, int digitW, int digitH, Scalar color, int thickness)
    {
        int xCur = start.X;
        foreach (char c in text)
        {
            if (c == ':' || c == '.')
            {
                Cv2.Circle(img, new Point(xCur + 8, start.Y + digitH / 3), thickness / 2 + 1, color, -1);
                Cv2.Circle(img, new Point(xCur + 8, start.Y + digitH * 2 / 3), thickness / 2 + 1, color, -1);
                xCur += 20;
            }
            else if (char.IsDigit(c))
            {
                Draw7SegmentDigit(img, c - '0', new Rect(xCur, start.Y, digitW, digitH), color, thickness);
                xCur += digitW + 14;
            }
        }
    }

    /// <summary>
    /// Draws one digit as lines on the box edges and its middle row; the right and bottom strokes
    /// lie on x + w and y + h.
    /// </summary>
    public static void Draw7SegmentDigit(Mat img, int digit, Rect box, Scalar color, int thickness)
    {
        // The masks use SegmentPatterns' bit order and equal the first accepted form of each digit
        // there.
        var map = new int[] { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };
        int mask = map[Math.Clamp(digit, 0, 9)];

        int x = box.X, y = box.Y, w = box.Width, h = box.Height;
        int my = y + h / 2;
        // Lines stop short of the corners by max(2, thickness / 3) px, so neighbouring segments do
        // not meet.
        int pad = Math.Max(2, thickness / 3);

        if ((mask & 1) != 0) Cv2.Line(img, new Point(x + pad, y), new Point(x + w - pad, y), color, thickness); // Top
        if ((mask & 2) != 0) Cv2.Line(img, new Point(x + w, y + pad), new Point(x + w, my - pad), color, thickness); // TR
        if ((mask & 4) != 0) Cv2.Line(img, new Point(x + w, my + pad), new Point(x + w, y + h - pad), color, thickness); // BR
        if ((mask & 8) != 0) Cv2.Line(img, new Point(x + pad, y + h), new Point(x + w - pad, y + h), color, thickness); // Bottom
        if ((mask & 16) != 0) Cv2.Line(img, new Point(x, my + pad), new Point(x, y + h - pad), color, thickness); // BL
        if ((mask & 32) != 0) Cv2.Line(img, new Point(x, y + pad), new Point(x, my - pad), color, thickness); // TL
        if ((mask & 64) != 0) Cv2.Line(img, new Point(x + pad, my), new Point(x + w - pad, my), color, thickness); // Mid
    }

    /// <summary>
    /// Fits a rectangle into bounds: the origin is clamped into the image first, then width and
    /// height are cut to what remains. Rect(590, 10, 30, 20) in 600 x 340 becomes (590, 10, 10,
    /// 20). A rect starting at x -5 is moved to 0 with its width kept rather than cut by 5. Results
    /// can have zero size, so callers test minimum sizes.
    /// </summary>
    private static Rect ClampRect(Rect r, Size bounds)
    {
        int x = Math.Clamp(r.X, 0, Math.Max(0, bounds.Width - 1));
        int y = Math.Clamp(r.Y, 0, Math.Max(0, bounds.Height - 1));
        int w = Math.Clamp(r.Width, 0, bounds.Width - x);
        int h = Math.Clamp(r.Height, 0, bounds.Height - y);
        return new Rect(x, y, w, h);
    }
}
