/*
 * Runs the summarize skill through the shared ServiceSkills executor for one request and returns
 * its SummarizeResult; an exception from the skill is logged and turned into a failure response
 * that carries the exception message.
 */
using Dalsanix.Core;
using Dalsanix.Http.Http;
using Dalsanix.Http.RequestHandlers.Rest;
using CupperStorm.Api.Models;
using CupperStorm.Api.Skills;
using System.Collections.Generic;
namespace CupperStorm.Api.Handlers;
/// <summary>
/// summarize スキルを実行して結果を返す
/// </summary>
public class SummarizeApiRequestHandler : RestApiResultRequestHandlerBase<SummarizeResult>
{
    protected override string ContentType => "text/json; charset=UTF-8";

    protected override void ProcessHeaders(HttpRequestInfo info)
    {
    }

    protected override void ProcessData(HttpRequestInfo info)
    {
        // The text is read from the POST field first, then from the query string, then defaults to
        // empty, so a request without the parameter still reaches the skill.
        string text = info.PostData.GetStringValue("text", info.GetData.GetStringValue("text", string.Empty));
        var args = new Dictionary<string, string>
        {
            ["text"] = text,
        };
        try
        {
            var summarizeResult = ServiceSkills.Executor.Execute("summarize", args) as SummarizeResult;
            base.SetSuccessResponse(summarizeResult);
        }
        catch (Exception e)
        {
            CpLog.Err("summarize スキルの実行に失敗しました: " + e.Message, e);
            base.SetFailureResponse(e.Message);
        }
    }
}
