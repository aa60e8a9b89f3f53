using Microsoft.AspNetCore.Mvc.Filters;
using RalsaRo.Interfaces;

namespace BelbeRia.Filters;

/// <summary>
/// Global action filter: fills the request's IContextService before each action, so the scoped
/// services that read it (DataService) see this request's values.
/// </summary>
public class SetContextFilter : IActionFilter
{
    private readonly IContextService _contextService;

    public SetContextFilter(IContextService contextService)
    {
        _contextService = contextService;
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        _contextService.SetContext();
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
