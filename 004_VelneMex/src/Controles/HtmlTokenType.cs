using System.Windows;

namespace VelneMex.Controles
{
    enum HtmlTokenType
    {
        /// <summary>
        /// The opening "&lt;" of a tag.
        /// </summary>
        OpeningTagStart,
        ClosingTagStart, // </
        TagEnd, // >
        EmptyTagEnd, // />
        EqualSign, // =
        Name, // name in markup
        Atom, // unqouted attribute value literal
        Text, // any text outside of markup
        Comment, // comment markup
        /// <summary>
        /// A sentinel token; it carries no markup text.
        /// </summary>
        EOF // not real token goes after real last token
    }
}
