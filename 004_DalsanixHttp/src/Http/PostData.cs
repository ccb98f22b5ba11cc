/*
 * Body parameters of a request; ToString labels them PostData.
 */
namespace Dalsanix.Http.Http;

public class PostData : HttpData
{
    public override string ToString()
    {
        return "PostData(" + base.ToString() + ")";
    }
}
