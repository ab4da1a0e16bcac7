// Stand-in for nopCommerce (Nop.Web.Framework.Validators): validator base and rule helpers (the host runs validators on action arguments).
using FluentValidation;

namespace Nop.Web.Framework.Validators;

public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
{
}

public static class ValidatorExtensions
{
    /// <summary>The message is the result of the (locale resource) task.</summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
        rule.WithMessage(_ => message.GetAwaiter().GetResult());

    public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder) => ruleBuilder.EmailAddress();
}
