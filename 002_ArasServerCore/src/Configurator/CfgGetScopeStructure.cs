/*
 * Returns a scope's structure as a Scope item, with Variable relationships (each holding its
 * NamedConstant relationships) and Rule relationships, and writes that item into the response. The
 * request must be a Method item with a "targetScope" property item, which the scope resolver turns
 * into a Scope. An optional "output_builder_method" names a server method. Its compiled type is
 * instantiated and then given the request and scope once, before any item is built. After that,
 * its Extend hooks are called on the scope item, on each named constant, on each variable and on
 * each rule, so it can add data to the output.
 */
using System;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.Configurator
{
    internal class CfgGetScopeStructure : IInternalMethod
    {
        private readonly ICacheMethod _cacheMethod;
        private readonly IServerMethodTypeCompiler _methodTypeCompiler;
        private readonly IScopeResolverModule _scopeResolver;
        private readonly IServerConnection _serverConnection;

        public CfgGetScopeStructure(ICacheMethod cacheMethod, IServerMethodTypeCompiler methodTypeCompiler, IScopeResolverModule scopeResolver, IServerConnection serverConnection)
        {
            _cacheMethod = cacheMethod;
            _methodTypeCompiler = methodTypeCompiler;
            _scopeResolver = scopeResolver;
            _serverConnection = serverConnection;
        }

        /// <summary>
        /// Turns a Method id into a compiled type through the injected compiler; Main instantiates
        /// that type.
        /// </summary>
        private Type CompileBuilderMethod(string builder_method_id)
        {
            return _methodTypeCompiler.DoCompile(builder_method_id);
        }
        public void Main(System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, object eventData)
        {
            var innovator = new Aras.IOM.Innovator(_serverConnection);
            var inData = innovator.getItemInDom(inDom);
            // If the request cannot be read as an Item, the null-conditional passes null on, and
            // the verify call then throws an ArgumentNullException.
            var requestItemNode = inData?.node;
            CfgInternalMethodHelper.VerifyItemIsMethodItemTypeAndThrowException(requestItemNode);
            var targetScopeNode = inData.getPropertyItem("targetScope");
            CfgInternalMethodHelper.CheckNotNullAndThrowException(targetScopeNode, "'targetScope' node must be provided");

            // A request that uses the node name "output_buider_method" is rejected with a message
            // giving the accepted name, instead of the node being silently ignored.
            CheckIfIncorrectOutputBuilderMethodNodeNameIsUsedAndThrowException(requestItemNode);
            var scope = _scopeResolver.BuildScope(targetScopeNode);
            GetScopeStructureOutputBase outputBuilderMethod = null;
            var output_builder_method_name = BaseXml.GetNodeElement(requestItemNode, "output_builder_method");
            if (output_builder_method_name != null)
            {
                var output_builder_method_id = _cacheMethod.GetMethodIdByName(output_builder_method_name);
                // The method name is mapped to an id through the method cache, compiled, and
                // constructed with the server connection as its only constructor argument. A type
                // that is not a GetScopeStructureOutputBase gives null from the as-cast and is
                // rejected just below.
                outputBuilderMethod = Activator.CreateInstance(CompileBuilderMethod(output_builder_method_id), _serverConnection) as GetScopeStructureOutputBase;
                if (outputBuilderMethod == null)
                {
                    throw new ArgumentException("builder_method_id");
                }
            }
            if (outputBuilderMethod != null)
            {
                outputBuilderMethod.Init(requestItemNode, scope);
            }
            // Uses the extension from CfgInternalMethodHelper, so the Scope item and its child
            // items carry no isNew or isTemp attribute.
            var sc_item = innovator.newItemEx("Scope");
            sc_item.setID(scope.Id);
            sc_item.setProperty("name", scope.Name);

            // Called while the Scope item has only its id and name. Relationships are added
            // afterwards.
            if (outputBuilderMethod != null)
            {
                outputBuilderMethod.ExtendScope(sc_item);
            }

            foreach (var var in scope.VariableList)
            {
                Aras.IOM.Item var_item = innovator.newItemEx("Variable");
                var_item.setID(var.Id);
                var_item.setProperty("id", var.Id);
                var_item.setProperty("name", var.Name);
                if (var.Enum != null)
                {
                    foreach (var nc in var.Enum.NamedConstantList)
                    {
                        Aras.IOM.Item named_constant_item = innovator.newItemEx("NamedConstant");
                        named_constant_item.setID(nc.Id);
                        // The string form is computed once and used for int and string constants.
                        // A DateTime is formatted separately with the invariant sortable "s"
                        // pattern (yyyy-MM-ddTHH:mm:ss). A value of any other type gets no value
                        // property.
                        var namedConstValue = nc.GetValue() != null ? nc.GetValue().ToString() : null;
                        named_constant_item.setProperty("id", nc.Id);
                        if (nc.ValueType == typeof(DateTime))
                        {
                            named_constant_item.setProperty("date_time_value", nc.GetValue() != null ? ((DateTime)nc.GetValue()).ToString("s", System.Globalization.CultureInfo.InvariantCulture) : null);
                        }
                        else if (nc.ValueType == typeof(int))
                        {
                            named_constant_item.setProperty("int_value", namedConstValue);
                        }
                        else if (nc.ValueType == typeof(string))
                        {
                            named_constant_item.setProperty("string_value", namedConstValue);
                        }
                        named_constant_item.setProperty("name", nc.Name);

                        // Called before the constant is attached to its variable. ExtendVariable
                        // runs only after all of that variable's constants are attached.
                        if (outputBuilderMethod != null)
                        {
                            outputBuilderMethod.ExtendNamedConstant(named_constant_item);
                        }

                        var_item.addRelationship(named_constant_item);
                    }
                }
                if (outputBuilderMethod != null)
                {
                    outputBuilderMethod.ExtendVariable(var_item);
                }


                sc_item.addRelationship(var_item);
            }
            foreach (var rule in scope.RuleList)
            {
                Aras.IOM.Item rule_item = innovator.newItemEx("Rule");
                rule_item.setID(rule.Id);
                rule_item.setProperty("id", rule.Id);
                rule_item.setProperty("name", rule.Name);
                XmlDocument rule_def_builder = rule_item.dom;
                var rule_def_node = rule_def_builder.CreateElement("definition");
                // The rule definition is serialized as XML text and stored as the node's text, so
                // it travels escaped inside "definition" and not as child elements.
                rule_def_node.InnerText = ExpressionConverter.Instance.ToXml(rule.Definition).OuterXml;
                rule_def_builder.DocumentElement.AppendChild(rule_def_node);

                if (outputBuilderMethod != null)
                {
                    outputBuilderMethod.ExtendRule(rule_item);
                }

                sc_item.addRelationship(rule_item);
            }
            var outputMethodNode = Soap.MakeBordersImplementation(outDom);
            // The finished Scope item is imported into the output document, with all its
            // relationships, under the result node.
            outputMethodNode.AppendChild(outDom.ImportNode(sc_item.dom.DocumentElement, true));
        }

        private static void CheckIfIncorrectOutputBuilderMethodNodeNameIsUsedAndThrowException(XmlNode node)
        {
            if (node.SelectSingleNode("output_buider_method") != null)
            {
                throw new InnovatorServerException("Incorrect node name \"output_buider_method\" of output builder method is used. Use \"output_builder_method\" instead.");
            }
        }
    }
}
