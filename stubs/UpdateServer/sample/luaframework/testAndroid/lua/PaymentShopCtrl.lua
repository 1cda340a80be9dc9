-- 商城：收到苹果的交易回执后读取凭证
local IOSIAPMgr = luanet.import_type('IOSIAPMgr')
local AppConst = luanet.import_type('LuaFramework.AppConst')

PaymentShopCtrl = {}

function PaymentShopCtrl.SetPaymentState(go)
    PaymentShopCtrl.voucher = IOSIAPMgr.Instance:getVoucher()
    AppConst.constHotUpdateUi:SetStatusTxt('收到回执：' .. PaymentShopCtrl.voucher)
end
