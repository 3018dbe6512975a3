/*
 * Wraps an XElement in a DynamicObject, so that reading a member on a dynamic value returns the
 * attribute or child element of that name, matched case-insensitively. Parse is the entry point
 * and wraps the document root. TryGetMember handles the name lookups, Child steps to the first
 * child element, and the indexer moves among siblings that share the element's name.
 */
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace Distropine
{
    public class DynamicXmlReader : DynamicObject
    {
        private readonly XElement el;

        internal DynamicXmlReader(XElement node)
        {
            el = node;
        }

        public string InnerValue
        {
            get
            {
                return el.Value;
            }
        }

        public string Name
        {
            get
            {
                return el.Name.LocalName;
            }
        }

        public object Child
        {
            get
            {
                // Returns the first child element whatever its name, or null when there is none.
                return el.HasElements ? new DynamicXmlReader(el.Elements().First()) : null;
            }
        }

        /// <summary>
        /// Returns node which is on the same level in collection of elements with same name. 
        /// </summary>
        public object this[int i]
        {
            get
            {
                // With three sibling node elements, [2] on a reader for any of them returns the
                // third; an index past the end throws from ElementAt. For the root, only 0 is
                // allowed.
                var parent = el.Parent;

                if (parent == null)
                {
                    if (i != 0)
                    {
                        throw new System.ArgumentOutOfRangeException();
                    }

                    return this;
                }

                var sameElementsFromParents = parent.Elements(el.Name);
                var elementNeeded = sameElementsFromParents.ElementAt(i);

                // Returns this when the index lands on the wrapped element itself.
                return el == elementNeeded ? this : new DynamicXmlReader(elementNeeded);
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Attributes are checked before elements, so an attribute wins when both share a name;
            // namespaces are ignored.
            if (el.Attributes().Any(a => string.Equals(a.Name.LocalName, binder.Name, System.StringComparison.CurrentCultureIgnoreCase)))
            {
                result = el.Attributes().First(a => string.Equals(a.Name.LocalName, binder.Name, System.StringComparison.CurrentCultureIgnoreCase)).Value;

                return true;
            }

            if (el.HasElements && el.Elements().Any(e => string.Equals(e.Name.LocalName, binder.Name, System.StringComparison.CurrentCultureIgnoreCase)))
            {
                var foundElements = el.Elements().Where(e => string.Equals(e.Name.LocalName, binder.Name, System.StringComparison.CurrentCultureIgnoreCase));

                // Only the first matching child is wrapped; use the indexer on it to reach the
                // others.
                result = new DynamicXmlReader(foundElements.First());

                return true;
            }

            result = null;

            // Returning false makes the dynamic member access throw at runtime.
            return false;
        }

        public static object Parse(string someXml)
        {
            // XDocument.Parse throws on malformed XML.
            var xDoc = XDocument.Parse(someXml);
            return new DynamicXmlReader(xDoc.Root);
        }
    }
}
