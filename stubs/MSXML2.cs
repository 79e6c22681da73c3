// Stand-in for MSXML2, Microsoft's COM XML library (no package serves it, and Mono has no COM):
// the members that AccountInfo calls, built on System.Xml.
using System;
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMElement
    {
        IXMLDOMElement appendChild(IXMLDOMElement newChild);
        void setAttribute(string name, object value);
    }

    public interface DOMDocument
    {
        string xml { get; }
        IXMLDOMElement createElement(string tagName);
        IXMLDOMElement appendChild(IXMLDOMElement newChild);
    }

    public class DOMDocumentClass : DOMDocument
    {
        private readonly XmlDocument _document = new XmlDocument();

        public string xml
        {
            get { return _document.OuterXml; }
        }

        public IXMLDOMElement createElement(string tagName)
        {
            return new DOMElement(_document.CreateElement(tagName));
        }

        public IXMLDOMElement appendChild(IXMLDOMElement newChild)
        {
            // The cast accepts only elements made by this stub's createElement, while MSXML's
            // appendChild takes any DOM node.
            _document.AppendChild(((DOMElement)newChild).Element);
            return newChild;
        }
    }

    internal class DOMElement : IXMLDOMElement
    {
        private readonly XmlElement _element;
        public XmlElement Element
        {
            get { return _element; }
        }

        public DOMElement(XmlElement element)
        {
            _element = element;
        }

        public IXMLDOMElement appendChild(IXMLDOMElement newChild)
        {
            _element.AppendChild(((DOMElement)newChild).Element);
            return newChild;
        }

        public void setAttribute(string name, object value)
        {
            _element.SetAttribute(name, Convert.ToString(value));
        }
    }
}
