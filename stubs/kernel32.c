/* Stand-in for Windows' Kernel32.dll GetProductInfo, for running ConfigureIIS7 under Mono.
 * The product type comes from the environment variable PRODUCT_TYPE (such as 161), and is
 * 0 (PRODUCT_UNDEFINED) where that is unset. */
#include <stdlib.h>

int GetProductInfo(int osMajor, int osMinor, int spMajor, int spMinor, unsigned int *productType)
{
	const char *type = getenv("PRODUCT_TYPE");
	*productType = type ? (unsigned int)strtoul(type, NULL, 10) : 0;
	return 1;
}
