/*
 * Returns the vAdmin name kept in application state. On first use it stores the default "vadmin"
 * there under the application lock.
 */
namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	internal sealed class GetVAdminNameHandler : IActionHandler<GetVAdminName, string>
	{
		private readonly IInnovatorContext _context;

		public GetVAdminNameHandler(
				IInnovatorContext _context)
		{
			this._context = _context;
		}

		public string Invoke(GetVAdminName action)
		{
			var vAdminName = _context.Application["VAdminName"]?.ToString();
			if (vAdminName is null)
			{
				vAdminName = "vadmin";
				_context.Application.Lock();
				// The finally block releases the lock even if the write throws.
				try
				{
					_context.Application["VAdminName"] = vAdminName;
				}
				finally
				{
					_context.Application.Unlock();
				}
			}

			return vAdminName;
		}
	}
}
