-- 游戏入口：热更新完成后由 GameManager 调用 Main()
luanet.load_assembly('Game')
require 'PaymentShopCtrl'
local AppConst = luanet.import_type('LuaFramework.AppConst')

function Main()
    AppConst.constHotUpdateUi:SetStatusTxt('游戏已启动：版本 1.0.1')
end
