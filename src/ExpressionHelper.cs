/*
 * Takes the member name from a lambda body such as x => x.Name. A value-type member comes wrapped
 * in a conversion to object, so one unary layer is unwrapped first. Any other shape gives null,
 * which the callers reject.
 */
using System.Linq.Expressions;

namespace DataAbstractor
{
    public static class ExpressionHelper
    {
        public static string GetPropertyName(Expression expression)
        {
            var memberExpression = expression as MemberExpression;
            if (memberExpression != null)
            {
                return memberExpression.Member.Name;
            }
            var unaryExpression = expression as UnaryExpression;
            if (unaryExpression == null)
            {
                return null;
            }
            memberExpression = unaryExpression.Operand as MemberExpression;
            return memberExpression != null ? memberExpression.Member.Name : null;
        }
    }
}
