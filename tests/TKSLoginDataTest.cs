/*
 * Checks TKSLoginData's XML form and Assign. login turns an account into its exact element text,
 * which both asserts compare.
 */
using System.IO;
using System.Xml;
using hs_client_quad_vWS;
using Xunit;

public class TKSLoginDataTest
{
    private static string login(TKSLoginData _data)
    {
        StringWriter _text = new StringWriter();
        XmlWriterSettings _settings = new XmlWriterSettings();
        // Leaves only the element in the string, without the XML declaration.
        _settings.OmitXmlDeclaration = true;
        using (XmlWriter _xml = XmlWriter.Create(_text, _settings))
        {
            _data.WriteToXML(_xml);
        }
        return _text.ToString();
    }

    [Fact]
    public void WriteToXMLWritesTheLoginThatAssignCopiesWhole()
    {
        TKSLoginData _data = new TKSLoginData("00155D010203", "anna", "tks-anna", "secret");
        _data.CanBringToFront = false;
        // send_mute is True though it was never set, so a new account starts with SendMute true.
        // The copy's SendMute is set to false so that Assign must overwrite it.
        Assert.Equal("<login mac=\"00155D010203\" qcuser=\"anna\" username=\"tks-anna\" password=\"secret\" is_mainstation=\"False\" send_mute=\"True\" />", login(_data));

        TKSLoginData _copy = new TKSLoginData("", "", "", "");
        _copy.SendMute = false;
        _copy.Assign(_data);
        Assert.Equal(login(_data), login(_copy));
    }
}
