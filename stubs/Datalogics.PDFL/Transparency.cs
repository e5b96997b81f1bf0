// Part of the stand-in for the Datalogics PDF Library (see README.md): finding and removing the
// transparency of a page. No renderer composites the transparent parts with what lies below them
// (a whole flattener is not rebuilt here): flattening removes what makes them transparent, so they
// are drawn opaque.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>Walks a page's resources, forms, patterns and annotations for transparency.</summary>
    internal static class Transparency
    {
        /// <summary>
        /// Whether <paramref name="page"/> uses transparency; with <paramref name="remove"/> each use
        /// found is removed as well. A page's own transparency group only names its blending space,
        /// so it does not count, but it goes when transparency is removed.
        /// </summary>
        public static bool Visit(PdfPage page, bool includeAnnotations, bool remove)
        {
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            if (remove && IsTransparencyGroup(page))
                page.Elements.Remove("/Group");
            var found = VisitResources(Document.Resolve(page.Elements["/Resources"]) as PdfDictionary, remove, seen);
            if (!includeAnnotations || Document.Resolve(page.Elements["/Annots"]) is not PdfArray annotations)
                return found;

            foreach (var annotation in annotations.Elements.Select(Document.Resolve).OfType<PdfDictionary>())
            {
                found |= VisitOpacity(annotation, "/CA", remove);
                if (Document.Resolve(annotation.Elements["/AP"]) is not PdfDictionary appearances)
                    continue;
                // Each appearance is a form, or a dictionary of forms by state.
                foreach (var appearance in appearances.Elements.Values.Select(Document.Resolve).OfType<PdfDictionary>())
                {
                    var forms = appearance.Stream != null
                        ? [appearance]
                        : appearance.Elements.Values.Select(Document.Resolve).OfType<PdfDictionary>().ToList();
                    foreach (var form in forms)
                        found |= VisitForm(form, remove, seen);
                }
            }
            return found;
        }

        private static bool VisitResources(PdfDictionary? resources, bool remove, HashSet<PdfDictionary> seen)
        {
            if (resources == null || !seen.Add(resources))
                return false;
            var found = false;
            foreach (var state in Entries(resources, "/ExtGState"))
                found |= VisitState(state, remove);
            foreach (var xObject in Entries(resources, "/XObject"))
            {
                if (xObject.Elements.GetName("/Subtype") == "/Form")
                {
                    found |= VisitForm(xObject, remove, seen);
                    continue;
                }
                foreach (var key in new[] { "/SMask", "/SMaskInData" })
                {
                    var present = key == "/SMask" ? xObject.Elements.ContainsKey(key) : xObject.Elements.GetInteger(key) != 0;
                    found |= present;
                    if (present && remove)
                        xObject.Elements.Remove(key);
                }
            }
            foreach (var pattern in Entries(resources, "/Pattern"))
            {
                // A tiling pattern has resources of its own, a shading pattern may carry a graphics state.
                found |= VisitResources(Document.Resolve(pattern.Elements["/Resources"]) as PdfDictionary, remove, seen);
                if (Document.Resolve(pattern.Elements["/ExtGState"]) is PdfDictionary state)
                    found |= VisitState(state, remove);
            }
            return found;
        }

        private static bool VisitForm(PdfDictionary form, bool remove, HashSet<PdfDictionary> seen)
        {
            if (!seen.Add(form))
                return false;
            var found = IsTransparencyGroup(form);
            if (found && remove)
                form.Elements.Remove("/Group");
            return VisitResources(Document.Resolve(form.Elements["/Resources"]) as PdfDictionary, remove, seen) | found;
        }

        private static bool VisitState(PdfDictionary state, bool remove)
        {
            var found = VisitOpacity(state, "/CA", remove) | VisitOpacity(state, "/ca", remove);
            var softMask = Document.Resolve(state.Elements["/SMask"]);
            if (softMask != null && (softMask as PdfName)?.Value != "/None")
            {
                found = true;
                if (remove)
                    state.Elements.SetName("/SMask", "/None");
            }
            var blend = Document.Resolve(state.Elements["/BM"]);
            var mode = blend is PdfArray modes ? Document.Resolve(modes.Elements.FirstOrDefault()) : blend;
            if (mode is PdfName name && name.Value is not ("/Normal" or "/Compatible"))
            {
                found = true;
                if (remove)
                    state.Elements.SetName("/BM", "/Normal");
            }
            return found;
        }

        /// <summary>Whether the opacity <paramref name="key"/> of <paramref name="dictionary"/> is below 1; removed when asked.</summary>
        private static bool VisitOpacity(PdfDictionary dictionary, string key, bool remove)
        {
            var found = dictionary.Elements.ContainsKey(key) && dictionary.Elements.GetReal(key) < 1;
            if (found && remove)
                dictionary.Elements.Remove(key);
            return found;
        }

        private static bool IsTransparencyGroup(PdfDictionary dictionary) =>
            (Document.Resolve(dictionary.Elements["/Group"]) as PdfDictionary)?.Elements.GetName("/S") == "/Transparency";

        private static IEnumerable<PdfDictionary> Entries(PdfDictionary resources, string key) =>
            (Document.Resolve(resources.Elements[key]) as PdfDictionary)?.Elements.Values.Select(Document.Resolve).OfType<PdfDictionary>()
            ?? [];
    }
}
