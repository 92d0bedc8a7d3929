// Stand-in for TextMeshPro's text component (TMPro): the text it would draw, and no drawing.
namespace TMPro;

public class TMP_Text
{
    public string text { get; set; }
}
