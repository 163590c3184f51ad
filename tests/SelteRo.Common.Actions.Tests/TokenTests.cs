/*
 * Test TokenUtil in three ways: how a token value is encoded for each target context, that extra
 * token functions take precedence over the data store, and how boolean expressions over token
 * values evaluate.
 */
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.TokenUtil;

namespace SelteRo.Common.Actions.Tests
{
    public class TokenTests
    {
        [Theory]
        [InlineData(eTokenContext.Default, "O'Brien <b>&\n")]
        [InlineData(eTokenContext.Sql, "O''Brien <b>&\n")]
        [InlineData(eTokenContext.Js, "O'Brien <b>&\n")]
        [InlineData(eTokenContext.EscapeJSON, "O'Brien <b>&\\n")]
        [InlineData(eTokenContext.Url, "O'Brien <b>&\n")]
        [InlineData(eTokenContext.Escape, "O%27Brien%20%3Cb%3E%26%0A")]
        [InlineData(eTokenContext.HTML, "O&#39;Brien &lt;b&gt;&amp;<br />")]
        [InlineData(eTokenContext.HTMLNoNewLine, "O&#39;Brien &lt;b&gt;&amp;\n")]
        [InlineData(eTokenContext.EscapeXml, "O&apos;Brien &lt;b&gt;&amp;\n")]
        public void TokenContextsEncodeTheInsertedValue(eTokenContext tokenContext, string expected)
        {
            var context = new ActionContext();
            context["Name"] = "O'Brien <b>&\n";

            // Only [Name] is replaced and the unknown token stays as written. For example, Sql
            // doubles the apostrophe and HTML turns the newline into a line-break tag.
            Assert.Equal("'" + expected + "' [Unknown]", Tokenize("'[Name]' [Unknown]", context, tokenContext));
        }

        [Fact]
        public void ExtraTokenSourcesComeFirst()
        {
            var context = new ActionContext();
            context["A"] = "store";
            var parameters = new TokenParameters(context) { FnTokenize = { t => t.Name == "A" ? "fn" : null } };

            // The function's answer for A wins over the value stored in the context.
            Assert.Equal("fn", Tokenize("[A]", parameters));
        }

        /// <summary>
        /// Tokens are substituted before evaluation, so the first row reads 2 &lt; 3 &amp;&amp;
        /// 'open' == 'open'. AND, a single = and ! are accepted as well.
        /// </summary>
        [Theory]
        [InlineData("[N] < 3 && '[S]' == 'open'", true)]
        [InlineData("[N] >= 3 || \"[S]\" != 'open'", false)]
        [InlineData("!([N] > 5) AND [N] = 2", true)]
        [InlineData("true", true)]
        public void ExpressionsCompareTokenValues(string expression, bool expected)
        {
            var context = new ActionContext();
            context["N"] = 2;
            context["S"] = "open";

            Assert.Equal(expected, EvaluateTokenExpression(expression, new TokenParameters(context)));
        }
    }
}
