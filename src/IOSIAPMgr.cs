/*
 * Connects a Unity component to native iOS in-app purchase functions. On Awake it registers itself
 * as the static instance and initializes the native manager. Five seconds later, if purchases are
 * available, it requests info for four fixed product identifiers. A receipt string passed to
 * ProvideContent is stored as Voucher, and a Lua controller is then notified.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class IOSIAPMgr : MonoBehaviour
{
	#region ios链接
	/// <summary>
	/// These are bound to functions linked into the iOS binary ("__Internal"), so calls resolve
	/// only in an iOS player build.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("__Internal")]
	public static extern void InitIAPManager();
	[System.Runtime.InteropServices.DllImport("__Internal")]
	public static extern bool IsProductAvailable();
	[System.Runtime.InteropServices.DllImport("__Internal")]
	public static extern void RequstProductInfo(string s);
	[System.Runtime.InteropServices.DllImport("__Internal")]
	public static extern void BuyProduct(string s);
	#endregion

	private static IOSIAPMgr _instance;

	/// <summary>
	/// 由苹果账号返回的凭证
	/// </summary>
	public string Voucher ;//苹果账号返回的凭证

	public List<string> productInfo = new List<string>();//商品列表

	public string _goodsID = string.Empty;//商品

	/// <summary>
	/// 静态访问
	/// </summary>
	public static IOSIAPMgr Instance
	{
		get { return _instance; }
	}

	/// <summary>
	/// 初始化
	/// </summary>
	void Awake()
	{
		// Set before the coroutine starts, because InitProductInfo reaches this object through
		// Instance rather than this.
		_instance = this;
		Init();
		StartCoroutine(InitProductInfo());
		GameObject.DontDestroyOnLoad(gameObject);
	}

	public IEnumerator InitProductInfo()
	{
		// Product info is requested only five seconds after Init has been called.
		yield return new WaitForSeconds(5);
		Instance.RequstALLProductInfo();
	}

	void IOSToU(string s)
	{
		Debug.Log("[MsgFrom ios]" + s);
	}

	/// <summary>
	/// 添加商品
	/// </summary>
	private void ShowProductList(string s)
	{
		productInfo.Add(s);
	}

	/// <summary>
	/// 苹果交易回执并将数据传回服务器验证
	/// </summary>
	public void ProvideContent(string s)
	{
		Debug.Log("获取到的商品回执 : " + s);

		Voucher = s;			
					
		// The Lua side receives this component's GameObject, and getVoucher returns the receipt
		// just stored.
		LuaFramework.Util.CallMethod("PaymentShopCtrl","SetPaymentState",this.gameObject);
	}

	/// <summary>
	/// 初始化IIAPManger
	/// </summary>
	public void Init()
	{
		Debug.Log("初始化InitIAPManager");
		IOSIAPMgr.InitIAPManager();
	}

	/// <summary>
	/// 内部购买是否打开
	/// </summary>
	public bool IsProductVailable()
	{
		return IsProductAvailable();
	}

	/// <summary>
	/// 请求全部商品的信息
	/// </summary>
	public void RequstALLProductInfo()
	{
		// If the native check reports purchases unavailable, no product request is made and
		// nothing retries.
		if (IsProductAvailable())
		{
			RequstProductInfo("buy_gold_400");
			RequstProductInfo("buy_gold_1000");
			RequstProductInfo("buy_gold_1800");
			RequstProductInfo("buy_gold_2800");
		}
	}
	#region 内购成功/失败
	public void BuyProcuctSucessCallBack(string str)
	{
		Debug.Log("成功之后的回调============================================"+str);
	}

	public void BuyProcuctFailedCallBack(string str)
	{
		Debug.Log("失败之后的回调============================================"+str);
	}
	#endregion
	public string getVoucher()
	{
		return Voucher;
	}
}
