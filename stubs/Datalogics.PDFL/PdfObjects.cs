// Part of the stand-in for the Datalogics PDF Library (see README.md): the PDF object model
// (dictionaries, arrays, streams and simple values), name trees and their enumeration callback.

namespace Datalogics.PDFL
{
    /// <summary>A PDF object; the subclasses are its kinds.</summary>
    public abstract class PDFObject
    {
        private protected PDFObject()
        {
        }
    }

    /// <summary>A PDF dictionary.</summary>
    public class PDFDict : PDFObject
    {
        /// <summary>Creates an empty dictionary in <paramref name="document"/>, as an indirect object when asked.</summary>
        public PDFDict(Document document, bool indirect) => throw new NotSupportedException("PDFDict..ctor: issue 4");

        /// <summary>The keys, as names.</summary>
        public IEnumerable<PDFObject> Keys => throw new NotSupportedException("PDFDict.Keys: issue 4");

        /// <summary>The value under <paramref name="key"/> (without the slash), or null.</summary>
        public PDFObject? Get(string key) => throw new NotSupportedException("PDFDict.Get: issue 4");

        /// <summary>Whether the dictionary holds <paramref name="key"/>.</summary>
        public bool Contains(string key) => throw new NotSupportedException("PDFDict.Contains: issue 4");

        /// <summary>Sets the value under <paramref name="key"/>.</summary>
        public void Put(string key, PDFObject value) => throw new NotSupportedException("PDFDict.Put: issue 4");

        /// <summary>Removes <paramref name="key"/>.</summary>
        public void Remove(string key) => throw new NotSupportedException("PDFDict.Remove: issue 4");
    }

    /// <summary>A PDF array.</summary>
    public class PDFArray : PDFObject
    {
        /// <summary>Creates an empty array in <paramref name="document"/>, as an indirect object when asked.</summary>
        public PDFArray(Document document, bool indirect) => throw new NotSupportedException("PDFArray..ctor: issue 4");

        /// <summary>Number of items.</summary>
        public int Length => throw new NotSupportedException("PDFArray.Length: issue 4");

        /// <summary>The item at <paramref name="index"/>.</summary>
        public PDFObject Get(int index) => throw new NotSupportedException("PDFArray.Get: issue 4");

        /// <summary>Appends <paramref name="value"/>.</summary>
        public void Add(PDFObject value) => throw new NotSupportedException("PDFArray.Add: issue 4");
    }

    /// <summary>A PDF stream: a dictionary with data.</summary>
    public class PDFStream : PDFObject
    {
        /// <summary>Creates a stream of <paramref name="data"/> in <paramref name="document"/> with the given dictionary entries.</summary>
        public PDFStream(Stream data, Document document, PDFDict? attributes, PDFArray? decodeParams) =>
            throw new NotSupportedException("PDFStream..ctor: issue 4");

        /// <summary>The stream dictionary.</summary>
        public PDFDict Dict => throw new NotSupportedException("PDFStream.Dict: issue 4");

        /// <summary>The decoded data.</summary>
        public Stream GetFilteredStream() => throw new NotSupportedException("PDFStream.GetFilteredStream: issue 4");
    }

    /// <summary>A PDF name.</summary>
    public class PDFName : PDFObject
    {
        /// <summary>Creates the name <paramref name="value"/> (without the slash).</summary>
        public PDFName(string value, Document document, bool indirect) => throw new NotSupportedException("PDFName..ctor: issue 4");

        /// <summary>The name without the slash.</summary>
        public string Value => throw new NotSupportedException("PDFName.Value: issue 4");
    }

    /// <summary>A PDF string.</summary>
    public class PDFString : PDFObject
    {
        /// <summary>Creates a string, written in hex when asked.</summary>
        public PDFString(string value, Document document, bool indirect, bool hex) => throw new NotSupportedException("PDFString..ctor: issue 4");

        /// <summary>The text of the string.</summary>
        public string Value => throw new NotSupportedException("PDFString.Value: issue 4");
    }

    /// <summary>A PDF integer.</summary>
    public class PDFInteger : PDFObject
    {
        private PDFInteger()
        {
        }

        /// <summary>The value.</summary>
        public int Value => throw new NotSupportedException("PDFInteger.Value: issue 4");
    }

    /// <summary>A PDF real number.</summary>
    public class PDFReal : PDFObject
    {
        private PDFReal()
        {
        }

        /// <summary>The value.</summary>
        public double Value => throw new NotSupportedException("PDFReal.Value: issue 4");
    }

    /// <summary>A PDF boolean.</summary>
    public class PDFBoolean : PDFObject
    {
        /// <summary>Creates a boolean.</summary>
        public PDFBoolean(bool value, Document document, bool indirect) => throw new NotSupportedException("PDFBoolean..ctor: issue 4");

        /// <summary>The value.</summary>
        public bool Value => throw new NotSupportedException("PDFBoolean.Value: issue 4");
    }

    /// <summary>A name tree of the document's Names dictionary.</summary>
    public class NameTree
    {
        private NameTree()
        {
        }

        /// <summary>Calls <paramref name="proc"/> with each key and value, in key order, until it returns false.</summary>
        public void EnumEntries(PDFObjectEnumProc proc) => throw new NotSupportedException("NameTree.EnumEntries: issue 4");
    }

    /// <summary>A callback handed each entry of an enumeration; derived by the caller.</summary>
    public abstract class PDFObjectEnumProc
    {
        /// <summary>Handles one entry; returning false ends the enumeration.</summary>
        public abstract bool Call(PDFObject key, PDFObject value);
    }
}
