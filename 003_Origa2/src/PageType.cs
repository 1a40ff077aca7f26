/*
 * Pages the application can show, with none first, plus the two NVM page kinds.
 */
namespace Origa2
{ 
	public enum PageType
	{
        none,
        selection,
        authentication,
        autheticationEnhanced,
        authentication2,
		measurement,
		nvm,
        nvm2
    };

    public enum NvmPageType
    {
        protectedNVM,
		unprotectedNVM
    };
}
