// Stand-in for the host program's framework: its localisation (Selsatia.Common.L10N). The texts
// come from a file of languages, each holding a text per key.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Selsatia.Common.L10N
{
    public interface ILocalizable
    {
        void Localize();
    }

    public class CultureEventArgs : EventArgs
    {
    }

    public static class CTranslate
    {
        private static Dictionary<string, Dictionary<string, string>> myTexts = new Dictionary<string, Dictionary<string, string>>();
        public static List<string> languages = new List<string>();
        public static string language = "";

        public static void load(string _file)
        {
            XmlDocument _doc = new XmlDocument();
            _doc.Load(_file);
            foreach (XmlElement _language in _doc.SelectNodes("/texts/language"))
            {
                Dictionary<string, string> _texts = new Dictionary<string, string>();
                foreach (XmlElement _text in _language.SelectNodes("text"))
                {
                    _texts[_text.GetAttribute("key")] = _text.InnerText;
                }
                myTexts[_language.GetAttribute("name")] = _texts;
                languages.Add(_language.GetAttribute("name"));
            }
            language = languages[0];
        }

        /// <summary>
        /// A key starting with "#" gives the current language's text for it, or the key itself
        /// where there is none. Other text passes through unchanged.
        /// </summary>
        public static string translate(string _text)
        {
            string _result;
            if (_text != null && _text.StartsWith("#") && myTexts.ContainsKey(language) && myTexts[language].TryGetValue(_text.Substring(1), out _result))
                return _result;
            return _text;
        }
    }
}
