/*
 * Exercises the solver built from a scope by listing the value combinations that satisfy its
 * rules. Variable builds a string variable whose value list holds the given values. RedMeansLarge
 * builds a two-variable scope with one implication rule. Describe turns a combination into sorted
 * id=value text, so results compare the same whatever order the terms come in. The tests cover
 * plain listing, listing under an extra condition, and a condition that names a value the scope
 * lacks.
 */
using System.Xml;
using Aras.Server.Core.Configurator;
using Xunit;

namespace Aras.Tests.Configurator;

public class ScopeSolverTests
{
    private static ExpressionBase Expression(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return ExpressionConverter.Instance.FromXml(doc.DocumentElement);
    }

    private static Variable Variable(string id, params string[] values)
    {
        var valueList = new Aras.Server.Core.Configurator.Enum(DataType.String);
        foreach (var value in values)
        {
            valueList.AddNamedConstant(value, value, value);
        }

        return new Variable(DataType.String) { Id = id, Name = id, Enum = valueList };
    }

    // Color=Red implies Size=L.
    private static Scope RedMeansLarge()
    {
        var scope = new Scope { Id = "S1", Name = "Shirts" };
        scope.VariableList.Add(Variable("Color", "Red", "Blue"));
        scope.VariableList.Add(Variable("Size", "S", "L"));
        scope.RuleList.Add(new Rule
        {
            Id = "R1",
            Definition = Expression(
                "<expression><IMPLICATION>" +
                "<condition><EQ><variable id='Color'/><named-constant id='Red'/></EQ></condition>" +
                "<consequence><EQ><variable id='Size'/><named-constant id='L'/></EQ></consequence>" +
                "</IMPLICATION></expression>"),
        });
        return scope;
    }

    private static string Describe(IEnumerable<ExpressionTerm> combination) =>
        string.Join(",", combination.Select(term => term.OperandLeft.GetId() + "=" + term.OperandRight.GetId()).OrderBy(text => text));

    [Fact]
    public void ValidCombinationsHonourTheRules()
    {
        // The solver is disposable, and each test creates and disposes its own.
        using var solver = new ConfiguratorModule().CreateSolver(RedMeansLarge());

        // Two values for each of the two variables give four combinations. The rule removes only
        // Red with S, which leaves three.
        var combinations = solver.FindAllCombinations(null).Select(Describe).OrderBy(text => text).ToList();

        Assert.Equal(new[] { "Color=Blue,Size=L", "Color=Blue,Size=S", "Color=Red,Size=L" }, combinations);
    }

    [Fact]
    public void ConditionAgainstTheRulesHasNoCombination()
    {
        using var solver = new ConfiguratorModule().CreateSolver(RedMeansLarge());

        var redAndSmall = Expression(
            "<AND><EQ><variable id='Color'/><named-constant id='Red'/></EQ><EQ><variable id='Size'/><named-constant id='S'/></EQ></AND>");

        // Red with S contradicts the implication, so the conditional query finds nothing.
        Assert.Empty(solver.FindAllCombinations(null, redAndSmall));
        // The solver goes back to the rules alone once the conditional query is read.
        Assert.Equal(3, solver.FindAllCombinations(null).Count());
    }

    [Fact]
    public void ValueThatTheScopeDoesNotDefineNeverHolds()
    {
        using var solver = new ConfiguratorModule().CreateSolver(RedMeansLarge());

        // Green is not in Color's value list, so nothing can satisfy the condition. The test
        // expects an empty result rather than an exception.
        var green = Expression("<AND><EQ><variable id='Color'/><named-constant id='Green'/></EQ></AND>");

        Assert.Empty(solver.FindAllCombinations(null, green));
    }
}
