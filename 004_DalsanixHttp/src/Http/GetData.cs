/*
 * Query-string parameters of a request; ToString labels them GetData.
 */
namespace Dalsanix.Http.Http;

public class GetData : HttpData
{
    public override string ToString()
    {
        return "GetData(" + base.ToString() + ")";
    }
}
