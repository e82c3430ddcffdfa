/*
 * Base node of an expression tree. Each node carries its operator type, which only subclasses can
 * set, and a mutable list of child nodes that starts empty.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    public abstract class ExpressionBase
    {
        public virtual ExpressionType ExpressionType
        {
            get;
            protected set;
        }

        public List<ExpressionBase> InnerExpressions
        {
            get;
        }

        protected ExpressionBase()
        {
            InnerExpressions = new List<ExpressionBase>();
        }
    }
}
