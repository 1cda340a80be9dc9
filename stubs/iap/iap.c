/* Stand-in for the iOS purchase plug-in that IOSIAPMgr binds with DllImport("__Internal").
 * No store is reached and none answers: the store is closed unless a test's own call opens it,
 * and every call is kept in a log that a test can read. src/Game.csproj builds it with gcc. */
#include <stdio.h>
#include <string.h>

static int available;
static char calls[2048];

static void keep(const char *call, const char *arg)
{
    size_t used = strlen(calls);
    snprintf(calls + used, sizeof calls - used, "%s %s\n", call, arg);
}

void InitIAPManager(void) { keep("InitIAPManager", ""); }
int IsProductAvailable(void) { return available; }
void RequstProductInfo(const char *s) { keep("RequstProductInfo", s); }
void BuyProduct(const char *s) { keep("BuyProduct", s); }

/* A test's own calls: open or close the store, and read the calls made so far. */
void IAPStandIn_SetAvailable(int on) { available = on; }
const char *IAPStandIn_Calls(void) { return calls; }
