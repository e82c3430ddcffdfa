/*
 * Validates a Configurator scope taken from the targetScope property of an incoming Method item
 * and writes a Validation element into the response's Result node. Main builds the scope and asks
 * the solver for one combination with no extra condition; if none exists, the response gets result
 * false and an error. When a combination exists, every enum value of every variable is checked.
 * Values in that combination are available, and each other value is tested by solving again with
 * that single equality term forced. Unavailable variable/value pairs are listed under an error's
 * details node. The scope is kept in a field shared by the helpers, so Main must set it before
 * they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Server side handler class for validation Configurator Scope.
  /// </summary>
  internal class CfgValidateScope : IInternalMethod
  {
    private readonly IConfiguratorModule _configurator;
    private readonly IScopeResolverModule _scopeResolver;
    private readonly IServerConnection _serverConnection;

    /// <summary>
    /// Set by each Main call and read by FindSolution, BuildAvailability and
    /// ScopeNamedConstantsAvailabilityValidate; calling those helpers before Main leaves it null.
    /// </summary>
    private Scope _scope;

    public CfgValidateScope(
      IConfiguratorModule configurator,
      IScopeResolverModule scopeResolver,
      IServerConnection serverConnection)
    {
      _configurator = configurator;
      _scopeResolver = scopeResolver;
      _serverConnection = serverConnection;
    }

    #region Static class

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      Item incomingMethodItem = new Innovator(_serverConnection).getItemInDom(inDom);
      // The null-conditional keeps this line from dereferencing a missing item; the check then
      // receives null instead of a node.
      CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(incomingMethodItem?.node);

      Item targetScope = incomingMethodItem.getPropertyItem("targetScope");
      CfgInternalMethodHelper.CheckNotNullAndThrowException(
        targetScope,
        "'targetScope' node must be provided");

      // Every later solver call works on this scope, so it must be built before FindSolution runs.
      _scope = _scopeResolver.BuildScope(targetScope);

      // A null argument becomes a null condition, so this asks for any combination of the whole
      // scope; the result is null when the scope has no solution.
      IEnumerable<ExpressionTerm> combination = FindSolution(null);

      // The result attribute starts unset here, so the first TrySetResult call decides the initial
      // verdict.
      var validationResponse = new ValidationResponse(Soap.GetResultNodeFromResponse(outDom));
      validationResponse.SetAttribute("type", "Validation");

      ScopeValidation(validationResponse, combination);

      // Availability can only be judged against a base combination; without one, the response
      // already carries result false and the no-solution error.
      if (combination != null)
      {
        ScopeNamedConstantsAvailabilityValidate(validationResponse, combination);
      }
    }

    /// <summary>
    /// TrySetResult writes true only while no result exists; SetResult then overwrites it with
    /// false when no combination was found.
    /// </summary>
    internal static void ScopeValidation(
      ValidationResponse validationResponse,
      IEnumerable<ExpressionTerm> combination)
    {
      validationResponse.TrySetResult("true");

      if (combination == null)
      {
        validationResponse.SetResult("false")
          .AddError()
          .SetName("Validate Scope")
          .SetMessage("The problem does not have an optimal solution!");
      }
    }

    /// <summary>
    /// Reports every enum value that cannot appear in any solution. The variables and
    /// namedConstants maps turn ids back into names for the output, and unavailablePairs keeps the
    /// order in which pairs were found.
    /// </summary>
    internal void ScopeNamedConstantsAvailabilityValidate(
      ValidationResponse validationResponse,
      IEnumerable<ExpressionTerm> combination)
    {
      // If an earlier check already wrote false, this call leaves it in place.
      validationResponse.TrySetResult("true");

      IDictionary<ExpressionTerm, bool> availability = BuildAvailability(combination);

      var variables = new Dictionary<string, string>();
      var namedConstants = new Dictionary<string, string>();
      var unavailablePairs = new List<KeyValuePair<string, string>>();
      var countUnavailableValues = 0;
      foreach (Variable variable in _scope.VariableList)
      {
        if (variable.Enum != null)
        {
          var variableOperand = new TermOperandVariable(variable.Id);
          foreach (INamedConstant namedConstant in variable.Enum.NamedConstantList)
          {
            var namedConstantOperand = new TermOperandNamedConstant(namedConstant.Id);
            // The term is built from the same flyweight factory and operands as in
            // BuildAvailability, which stored an entry for every enum term, so the indexer finds a
            // key.
            ExpressionTerm unavailableTerm = ExpressionTermFlyweightFactory.Instance.GetExpressionTerm(
              TermOperator.Equal,
              variableOperand,
              namedConstantOperand);
            if (!availability[unavailableTerm])
            {
              if (!variables.ContainsKey(variable.Id))
              {
                variables.Add(variable.Id, variable.Name);
              }

              if (!namedConstants.ContainsKey(namedConstant.Id))
              {
                namedConstants.Add(namedConstant.Id, namedConstant.Name);
              }

              // FirstOrDefault on a list of KeyValuePair returns default(pair) when nothing
              // matches, whose Key is null, so IsNullOrEmpty means this constant/variable pair is
              // not yet recorded.
              if (string.IsNullOrEmpty(
                  unavailablePairs.FirstOrDefault(x => x.Key == namedConstant.Id && x.Value == variable.Id).Key))
              {
                // The list holds one entry per variable/value pair, so a named constant that is
                // unavailable for several variables is recorded for each of them.
                unavailablePairs.Add(new KeyValuePair<string, string>(namedConstant.Id, variable.Id));
              }

              // The count rises on every unavailable hit, while the list skips repeated pairs, so
              // the message total can exceed the number of EQ entries.
              countUnavailableValues++;
            }
          }
        }
      }

      // Example: variable Color with constants Red, Blue and Green, where the base combination
      // holds Red, forcing Green succeeds and forcing Blue fails. The count is 1, result becomes
      // false, and one EQ node lists Color and Blue.
      if (countUnavailableValues > 0)
      {
        XmlObject detailsNode = validationResponse.SetResult("false")
          .AddError()
          .SetName("Scope Named Constants Availability Validate")
          .SetMessage(string.Format(
            CultureInfo.InvariantCulture,
            "{0} values are not available",
            countUnavailableValues))
          .SetDetails();

        // Each pair becomes an EQ element with variable and named-constant children that carry
        // both name and id; the pair's Key is the constant id and its Value the variable id.
        foreach (KeyValuePair<string, string> unavailablePair in unavailablePairs)
        {
          XmlObject unavailableInfoNode = detailsNode.AddNode("EQ");
          unavailableInfoNode.AddNode("variable")
            .SetAttribute("name", variables[unavailablePair.Value])
            .SetAttribute("id", unavailablePair.Value);
          unavailableInfoNode.AddNode("named-constant")
            .SetAttribute("name", namedConstants[unavailablePair.Key])
            .SetAttribute("id", unavailablePair.Key);
        }

      }
    }

    #endregion Static class

    #region Solver

    /// <summary>
    /// For the given solution, find a combination.
    /// </summary>
    /// <param name="solutionToCheck">The solution.</param>
    /// <returns>A combination.</returns>
    private IEnumerable<ExpressionTerm> FindSolution(IEnumerable<ExpressionTerm> solutionToCheck)
    {
      // Each call creates and disposes its own solver. FirstOrDefault runs inside the using block,
      // so the outer sequence is read before disposal, and it yields null when no combination
      // exists.
      using (IScopeSolver solver = _configurator.CreateSolver(_scope))
      {
        return solver
          .FindAllCombinations(null, ConvertTermsToConditionExpression(solutionToCheck))
          .FirstOrDefault();
      }
    }

    /// <summary>
    /// Try to solver with each named constant of each value and and with on value
    /// at the time to balance unavailable values. This values have false veracity.
    /// </summary>
    /// <param name="combination">The current combination.</param>
    /// <returns>The value dictionary for Named Constant</returns>
    private IDictionary<ExpressionTerm, bool> BuildAvailability(IEnumerable<ExpressionTerm> combination)
    {
      // Every term of the base combination is marked available without another solve; ToDictionary
      // would throw if the combination held the same term twice.
      Dictionary<ExpressionTerm, bool> availability = combination != null
        ? combination.ToDictionary(term => term, value => true)
        : new Dictionary<ExpressionTerm, bool>();

      foreach (Variable variable in _scope.VariableList)
      {
        if (variable.Enum != null)
        {
          var variableOperand = new TermOperandVariable(variable.Id);
          foreach (INamedConstant namedConstant in variable.Enum.NamedConstantList)
          {
            var namedConstantOperand = new TermOperandNamedConstant(namedConstant.Id);
            ExpressionTerm term = ExpressionTermFlyweightFactory.Instance.GetExpressionTerm(
              TermOperator.Equal, variableOperand, namedConstantOperand);
            // Only terms outside the base combination need another solver run. Example: 3
            // variables with 4 values each give 12 terms; with 3 in the base combination, 9 more
            // solves run.
            if (!availability.ContainsKey(term))
            {
              IEnumerable<ExpressionTerm> unavailableCombination = FindSolution(new List<ExpressionTerm> { term });
              // The forced term counts as available only if the returned combination contains it;
              // a null result, meaning no solution, marks it false.
              var setCombination = unavailableCombination != null
                ? new HashSet<ExpressionTerm>(unavailableCombination).Contains(term)
                : false;

              availability[term] = setCombination;
            }
          }
        }
      }

      return availability;
    }

    /// <summary>
    ///  Converts the solution to a condition expression AND(...).
    /// </summary>
    /// <param name="terms">The terms of solution to be converted.</param>
    /// <returns>A condition expression.</returns>
    private static ExpressionLogical ConvertTermsToConditionExpression(IEnumerable<ExpressionTerm> terms)
    {
      // Null passes through so FindSolution can request an unconstrained solution; otherwise all
      // given terms are combined under a single AND.
      if (terms == null)
      {
        return null;
      }

      var expression = new ExpressionLogical(ExpressionType.AND);
      expression.InnerExpressions.AddRange(terms);

      return expression;
    }

    #endregion Solver

    #region Xml Objects

    /// <summary>
    /// Fluent XML wrapper: the constructor appends a new named child element to the container,
    /// setters return this for chaining, and AddNode returns a wrapper for a further child.
    /// </summary>
    internal class XmlObject
    {

      protected XmlElement node;
      internal XmlObject(XmlElement containerNode, string name)
      {
        node = BaseXml.AppendNewNode(containerNode, name);
      }

      internal XmlObject SetAttribute(string name, string value)
      {
        node.SetAttribute(name, value);
        return this;
      }

      internal XmlObject SetNode(string name, string value)
      {
        BaseXml
          .AppendNewNode(node, name)
          .InnerText = value;
        return this;
      }

      internal XmlObject AddNode(string name)
      {
        return new XmlObject(node, name);
      }
    }

    /// <summary>
    /// Validation element. SetResult always writes the result attribute, while TrySetResult writes
    /// it only while it is empty, so a false written by one check is not reset to true by a later
    /// TrySetResult.
    /// </summary>
    internal class ValidationResponse : XmlObject
    {
      internal ValidationResponse(XmlElement containerNode)
        : base(containerNode, "Validation")
      {
      }

      internal ValidationResponse SetResult(string value)
      {
        SetAttribute("result", value);
        return this;
      }

      internal ValidationResponse TrySetResult(string value)
      {
        if (string.IsNullOrEmpty(node.GetAttribute("result")))
        {
          SetAttribute("result", value);
        }

        return this;
      }

      internal ValidationError AddError()
      {
        return new ValidationError(node);
      }
    }

    /// <summary>
    /// Error element with Name and Message children; SetDetails ends the chain by returning a
    /// wrapper for a new details child that callers fill with their own nodes.
    /// </summary>
    internal class ValidationError : XmlObject
    {
      internal ValidationError(XmlElement containerNode)
        : base(containerNode, "Error")
      {
      }

      internal ValidationError SetName(string name)
      {
        SetNode("Name", name);
        return this;
      }

      internal ValidationError SetMessage(string message)
      {
        SetNode("Message", message);
        return this;
      }

      internal XmlObject SetDetails()
      {
        return AddNode("details");
      }
    }

    #endregion Xml Objects
  }
}
