/*
 * Collects toast fields through chained setters and renders them as a single-line toast XML string
 * when NativeContent is read; each read rebuilds the XML from the current fields, and nothing is
 * checked before then.
 */
using GarreDex.interfaces;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ATTray.Win.Notifications
{
    public class Notification : INotification
    {
        private string _arguments;
        private string _title;
        private string _content;
        private Uri _logo;
        /// <summary>
        /// Unlike the other setters, which overwrite, AddAction appends, so repeated calls add more
        /// buttons in insertion order.
        /// </summary>
        private List<Tuple<string, string>> _actions = new List<Tuple<string, string>>();

        public INotification AddArguments(string text)
        {
            this._arguments = text;
            return this;
        }

        public INotification AddTitle(string text)
        {
            this._title = text;
            return this;
        }

        public INotification AddContent(string text)
        {
            this._content = text;
            return this;
        }

        public INotification AddLogo(Uri uri)
        {
            this._logo = uri;
            return this;
        }

        public INotification AddAction(string content, string arguments)
        {
            this._actions.Add(new Tuple<string, string>(content, arguments));
            return this;
        }

        public string NativeContent
        {
            get
            {
                // The title text element is always emitted, empty when no title was set.
                var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"),
                    new XElement("text", new XText(_title ?? "")));

                if (_content != null)
                {
                    binding.Add(new XElement("text", new XText(_content)));
                }

                if (_logo != null)
                {
                    binding.Add(new XElement("image", new XAttribute("placement", "appLogoOverride"),
                        new XAttribute("src", _logo.AbsoluteUri)));
                }

                // The actions element is emitted even when no action was added.
                var actions = new XElement("actions");
                foreach (var action in _actions)
                {
                    actions.Add(new XElement("action",
                            new XAttribute("activationType", "background"),
                            new XAttribute("content", action.Item1),
                            new XAttribute("arguments", action.Item2)));
                }
                // XElement skips null content, so launch is left out without arguments; title "Hi"
                // plus action ("OK","ok") gives <toast><visual><binding
                // template="ToastGeneric"><text>Hi</text></binding></visual><actions><action
                // activationType="background" content="OK" arguments="ok" /></actions></toast>.
                return new XDocument(new XElement("toast", this._arguments != null ? new XAttribute("launch", this._arguments) : null,
                    new XElement("visual", binding), actions)).ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}
