// Part of the stand-in for the Datalogics PDF Library (see README.md): colour conversion of page
// content. No colour management is done: the colours that the content sets with its operators
// (g/G, rg/RG, k/K, and sc/scn after cs/CS chose a gray, RGB or CMYK space) are converted with the
// plain device formulas, which take RGB to CMYK and back unchanged. Rendering intents and ICC
// profiles only name the family converted to. Images and shadings keep their colours.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>Converts the colour operators of pages according to a list of rules.</summary>
    internal sealed class ColorConverter
    {
        private readonly IReadOnlyList<ColorConvertActions> _actions;
        private readonly HashSet<PdfDictionary> _formsDone = new(ReferenceEqualityComparer.Instance);

        /// <summary>Creates a converter that tries <paramref name="actions"/> in order on each colour.</summary>
        public ColorConverter(IReadOnlyList<ColorConvertActions> actions)
        {
            _actions = actions;
        }

        /// <summary>Converts the content of <paramref name="page"/> and of the forms it draws.</summary>
        public void ConvertPage(PdfPage page)
        {
            var operations = ContentOperations.Parse(ContentOperations.ReadPage(page));
            if (Convert(operations, Document.Resolve(page.Elements["/Resources"]) as PdfDictionary))
                ContentOperations.WritePage(page, ContentOperations.Write(operations));
        }

        /// <summary>Converts <paramref name="operations"/> in place; true when any changed.</summary>
        private bool Convert(List<ContentOperation> operations, PdfDictionary? resources)
        {
            var changed = false;
            // The colour space of filling and stroking (null: not one converted), saved by q and restored by Q.
            (Space? Fill, Space? Stroke) spaces = (null, null);
            var saved = new Stack<(Space?, Space?)>();
            for (var i = 0; i < operations.Count; i++)
            {
                var operation = operations[i];
                var op = operation.Operator;
                var stroke = op.Length > 0 && char.IsUpper(op[^1]) && op != "Do";
                switch (op)
                {
                    case "q":
                        saved.Push(spaces);
                        break;
                    case "Q" when saved.Count > 0:
                        spaces = saved.Pop();
                        break;
                    case "g" or "G" or "rg" or "RG" or "k" or "K":
                        var from = Space.Device(operation.Operands.Count);
                        var to = from == null ? null : Target(from);
                        if (to != null)
                        {
                            operations[i] = ColorOperation(to, from!.Convert(operation.Numbers, to), stroke);
                            changed = true;
                        }
                        // The operator also sets the space, for an sc or scn that follows.
                        spaces = stroke ? (spaces.Fill, to == null ? null : from) : (to == null ? null : from, spaces.Stroke);
                        break;
                    case "cs" or "CS" when operation.Operands.Count == 1:
                        var space = Space.Named(operation.Operands[0].Name, resources);
                        var target = space == null ? null : Target(space);
                        if (target != null)
                        {
                            operations[i] = new ContentOperation(op, [ContentOperand.FromName(target.Name)]);
                            changed = true;
                        }
                        spaces = stroke ? (spaces.Fill, target == null ? null : space) : (target == null ? null : space, spaces.Stroke);
                        break;
                    case "sc" or "scn" or "SC" or "SCN":
                        var current = stroke ? spaces.Stroke : spaces.Fill;
                        if (current != null && Target(current) is { } into && operation.Operands.All(o => o.Kind == OperandKind.Number))
                        {
                            operations[i] = new ContentOperation(op, current.Convert(operation.Numbers, into).Select(ContentOperand.FromNumber).ToArray());
                            changed = true;
                        }
                        break;
                    case "Do" when operation.Operands.Count == 1:
                        ConvertForm(operation.Operands[0].Name, resources);
                        break;
                }
            }
            return changed;
        }

        private void ConvertForm(string name, PdfDictionary? resources)
        {
            var xObjects = Document.Resolve(resources?.Elements["/XObject"]) as PdfDictionary;
            if (Document.Resolve(xObjects?.Elements["/" + name]) is not PdfDictionary form
                || form.Elements.GetName("/Subtype") != "/Form" || form.Stream == null || !_formsDone.Add(form))
                return;
            var operations = ContentOperations.Parse(ContentParser.StreamBytes(form));
            if (Convert(operations, Document.Resolve(form.Elements["/Resources"]) as PdfDictionary ?? resources))
                ContentOperations.SetStreamData(form, ContentOperations.Write(operations));
        }

        /// <summary>The device space that colours of <paramref name="space"/> are converted to, or null when no rule converts them.</summary>
        private Space? Target(Space space)
        {
            foreach (var action in _actions)
            {
                if (action.Action != ColorConvertActionType.Convert
                    || !Matches((int)action.MustMatchAnyCSAttrs, space) || !Matches((int)action.MustMatchAnyAttrs, space))
                    continue;
                var target = Space.Device(action.ConvertProfile switch
                {
                    ColorProfile.Acrobat9CMYK => 4,
                    ColorProfile.DotGain15 or ColorProfile.GammaR22 => 1,
                    _ => 3
                })!;
                return target.Components == space.Components && space.IsDevice ? null : target;
            }
            return null;
        }

        /// <summary>
        /// Whether the flags of a rule name <paramref name="space"/>. The object and colour-space
        /// flags have the same bits (device, gray, RGB, CMYK); a rule with none set matches any space.
        /// </summary>
        private static bool Matches(int flags, Space space) =>
            flags == 0
            || ((flags & (int)ColorConvertCSpaceType.AnyDevSpaces) != 0 && space.IsDevice)
            || ((flags & (int)ColorConvertCSpaceType.AnyGraySpaces) != 0 && space.Components == 1)
            || ((flags & (int)ColorConvertCSpaceType.AnyRGBSpaces) != 0 && space.Components == 3)
            || ((flags & (int)ColorConvertCSpaceType.AnyCMYKSpaces) != 0 && space.Components == 4);

        private static ContentOperation ColorOperation(Space space, double[] values, bool stroke)
        {
            var op = space.Components switch { 1 => "g", 4 => "k", _ => "rg" };
            return new ContentOperation(stroke ? op.ToUpperInvariant() : op, values.Select(ContentOperand.FromNumber).ToArray());
        }

        /// <summary>A gray, RGB or CMYK colour space: a device space or one calibrated or ICC based.</summary>
        private sealed record Space(string Name, int Components, bool IsDevice)
        {
            public static Space? Device(int components) => components switch
            {
                1 => new Space("DeviceGray", 1, true),
                3 => new Space("DeviceRGB", 3, true),
                4 => new Space("DeviceCMYK", 4, true),
                _ => null
            };

            /// <summary>The space a cs/CS operand names, directly or through the resources' ColorSpace entries.</summary>
            public static Space? Named(string name, PdfDictionary? resources)
            {
                var device = name switch { "DeviceGray" or "G" => 1, "DeviceRGB" or "RGB" => 3, "DeviceCMYK" or "CMYK" => 4, _ => 0 };
                if (device != 0)
                    return Device(device);
                var spaces = Document.Resolve(resources?.Elements["/ColorSpace"]) as PdfDictionary;
                var entry = Document.Resolve(spaces?.Elements["/" + name]);
                if (entry is PdfName alias)
                    return Named(alias.Value.TrimStart('/'), null);
                if (entry is not PdfArray array || array.Elements.Count < 2)
                    return null;
                var family = (Document.Resolve(array.Elements[0]) as PdfName)?.Value;
                var components = family switch
                {
                    "/CalGray" => 1,
                    "/CalRGB" => 3,
                    "/ICCBased" => (Document.Resolve(array.Elements[1]) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0,
                    _ => 0
                };
                return components is 1 or 3 or 4 ? new Space(name, components, false) : null;
            }

            /// <summary>Converts <paramref name="values"/> of this space into <paramref name="target"/>, through RGB.</summary>
            public double[] Convert(double[] values, Space target)
            {
                if (values.Length != Components)
                    return values;
                var (r, g, b) = Components switch
                {
                    1 => (values[0], values[0], values[0]),
                    4 => ((1 - values[0]) * (1 - values[3]), (1 - values[1]) * (1 - values[3]), (1 - values[2]) * (1 - values[3])),
                    _ => (values[0], values[1], values[2])
                };
                switch (target.Components)
                {
                    case 1:
                        return [0.3 * r + 0.59 * g + 0.11 * b];
                    case 4:
                        var k = 1 - Math.Max(r, Math.Max(g, b));
                        return k >= 1 ? [0, 0, 0, 1] : [(1 - r - k) / (1 - k), (1 - g - k) / (1 - k), (1 - b - k) / (1 - k), k];
                    default:
                        return [r, g, b];
                }
            }
        }
    }
}
