/*
 * Manages manufacturing recipes and orders and turns a completed order into stock movements.
 * Recipes, orders and item movements live in three JSON files in the local data store. A recipe is
 * scaled into a planned order by BuildOrder. BuildMaterialPreview then pairs each material with
 * the stock available in the raw-materials store. CompleteOrder checks that preview, writes one
 * outgoing movement per material and one incoming movement for the finished item, costs the
 * output, and saves the order as closed. The movements file is shared: GetAvailableQuantity reads
 * the balances that CompleteOrder writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltalix.Desktop.Models;

namespace Peltalix.Desktop.Services;

public sealed class ManufacturingService
{
    private const string RecipesFile = "manufacturing-recipes.json";
    private const string OrdersFile = "manufacturing-orders.json";
    /// <summary>
    /// Ledger of item movements: availability is summed from it, and completing an order appends to
    /// it.
    /// </summary>
    private const string MovementFile = "item-movements.json";
    private readonly LocalDataStoreService _store = new();
    private readonly ProductInventoryLookupService _items = new();
    private readonly BeginningInventoryService _inventory = new();
    /// <summary>
    /// CompleteOrder also calls this to find the order's recipe by Id for overhead figures.
    /// </summary>
    public List<ManufacturingRecipeRecord> LoadRecipes() => _store.LoadList<ManufacturingRecipeRecord>(RecipesFile).OrderBy(x => x.Code).ToList();
    /// <summary>
    /// Newest orders first; orders on the same date are ordered by code, descending.
    /// </summary>
    public List<ManufacturingOrderRecord> LoadOrders() => _store.LoadList<ManufacturingOrderRecord>(OrdersFile).OrderByDescending(x => x.OrderDate).ThenByDescending(x => x.Code).ToList();
    /// <summary>
    /// Only active items are offered, and any item whose ItemType matches the excluded type literal
    /// is dropped, compared case-insensitively.
    /// </summary>
    public List<ItemRecord> LoadItems() => _items.LoadItems().Where(x => x.IsActive && !string.Equals(x.ItemType, "خدمة", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Code).ToList();
    public List<AccountingAccount> LoadStores() => _inventory.LoadStoreAccounts();
    public string NextRecipeCode()=>_store.GetNextNumericCode<ManufacturingRecipeRecord>(RecipesFile,"Code",5);
    public string NextOrderCode()=>_store.GetNextNumericCode<ManufacturingOrderRecord>(OrdersFile,"Code",6);
    /// <summary>
    /// A blank code gets the next free code, and an output quantity of zero or less becomes 1 so
    /// BuildOrder can divide by it. Audit fields are stamped only when empty, so re-saving keeps
    /// the original creator and time.
    /// </summary>
    public void SaveRecipe(ManufacturingRecipeRecord recipe){ recipe.Code=string.IsNullOrWhiteSpace(recipe.Code)?NextRecipeCode():recipe.Code.Trim(); recipe.OutputQuantity=recipe.OutputQuantity<=0?1:recipe.OutputQuantity; recipe.AddedDate=string.IsNullOrWhiteSpace(recipe.AddedDate)?DateTime.Now.ToString("yyyy-MM-dd"):recipe.AddedDate; recipe.AddedTime=string.IsNullOrWhiteSpace(recipe.AddedTime)?DateTime.Now.ToString("HH:mm:ss"):recipe.AddedTime; recipe.AddedBy=string.IsNullOrWhiteSpace(recipe.AddedBy)?UserSessionService.CurrentUserLogin:recipe.AddedBy; _store.UpsertItem(RecipesFile,recipe); }
    /// <summary>
    /// Returns false without deleting while any saved order still references the recipe's Id.
    /// </summary>
    public bool DeleteRecipe(ManufacturingRecipeRecord recipe){ if(LoadOrders().Any(x=>x.RecipeId==recipe.Id)) return false; return _store.DeleteItem(RecipesFile,recipe); }
    public ManufacturingOrderRecord BuildOrder(ManufacturingRecipeRecord recipe, decimal plannedQty, AccountingAccount rawStore, AccountingAccount finishedStore)
    {
        // For example, a recipe yielding 4 with a plan of 10 gives a multiplier of 2.5. The clamp
        // keeps a zero output quantity from dividing by zero.
        var multiplier = plannedQty / Math.Max(recipe.OutputQuantity,0.000001m);
        // Issued and produced quantities start equal to the required and planned ones, so the
        // preview has defaults. Factors of zero or less become 1, and steps are copied in
        // SortOrder. Material quantities scale by the multiplier: 2 per batch at 2.5 gives 5.
        return new ManufacturingOrderRecord{Code=NextOrderCode(),OrderDate=DateTime.Today,RecipeId=recipe.Id,RecipeCode=recipe.Code,RecipeName=recipe.Name,FinishedItemId=recipe.FinishedItemId,FinishedItemCode=recipe.FinishedItemCode,FinishedItemName=recipe.FinishedItemName,FinishedUnitId=recipe.FinishedUnitId,FinishedUnitName=recipe.FinishedUnitName,FinishedUnitFactor=recipe.FinishedUnitFactor<=0?1:recipe.FinishedUnitFactor,PlannedQuantity=plannedQty,ProducedQuantity=plannedQty,RawStoreId=rawStore.Id,RawStoreCode=rawStore.AccountCode,RawStoreName=rawStore.ArabicName,FinishedStoreId=finishedStore.Id,FinishedStoreCode=finishedStore.AccountCode,FinishedStoreName=finishedStore.ArabicName,Status="مخطط",Materials=recipe.Materials.Select(x=>new ManufacturingOrderMaterialRecord{ItemId=x.ItemId,ItemCode=x.ItemCode,ItemName=x.ItemName,UnitId=x.UnitId,UnitName=x.UnitName,Factor=x.Factor<=0?1:x.Factor,RequiredQuantity=x.RequiredQuantity*multiplier,IssuedQuantity=x.RequiredQuantity*multiplier,UnitCost=x.UnitCost}).ToList(),Steps=recipe.Steps.OrderBy(x=>x.SortOrder).Select(x=>new ManufacturingOrderStepRecord{SortOrder=x.SortOrder,Name=x.Name,EstimatedMinutes=x.EstimatedMinutes,EstimatedCost=x.EstimatedCost,Notes=x.Notes}).ToList(),AddedDate=DateTime.Now.ToString("yyyy-MM-dd"),AddedTime=DateTime.Now.ToString("HH:mm:ss"),AddedBy=UserSessionService.CurrentUserLogin};
    }
    public void SaveOrder(ManufacturingOrderRecord order)=>_store.UpsertItem(OrdersFile,order);
    /// <summary>
    /// Returns the stock on hand of one item in one store, expressed in the given unit.
    /// </summary>
    public decimal GetAvailableQuantity(string itemId,string storeId,decimal factor)
    {
        // Sums base-unit incoming minus outgoing for this item in this store only. For example,
        // 120 in, 30 out and a factor of 12 gives 90 / 12 = 7.5 units.
        var qty = _store.LoadListWhereEquals<ItemMovementRecord>(MovementFile,"ItemId",itemId).Where(x=>x.StoreAccountId==storeId).Sum(x=>x.IncomingQuantityBase-x.OutgoingQuantityBase);
        return qty/Math.Max(factor,0.000001m);
    }
    /// <summary>
    /// An issued quantity of zero or less falls back to the required quantity. Availability is
    /// always measured in the order's raw store.
    /// </summary>
    public List<ManufacturingMaterialPreviewRow> BuildMaterialPreview(ManufacturingOrderRecord order) => order.Materials.Select(x=>new ManufacturingMaterialPreviewRow{ItemId=x.ItemId,ItemCode=x.ItemCode,ItemName=x.ItemName,UnitId=x.UnitId,UnitName=x.UnitName,Factor=x.Factor,RequiredQuantity=x.RequiredQuantity,IssuedQuantity=x.IssuedQuantity<=0?x.RequiredQuantity:x.IssuedQuantity,AvailableQuantity=GetAvailableQuantity(x.ItemId,order.RawStoreId,x.Factor),UnitCost=x.UnitCost}).ToList();
    public (bool Success,string Message) CompleteOrder(ManufacturingOrderRecord order, IEnumerable<ManufacturingMaterialPreviewRow> preview, decimal producedQty, decimal rejectedQty)
    {
        // Refusing an already completed order keeps materials from being issued twice. A positive
        // produced quantity is required because it later divides the total cost.
        if(order.Status=="مكتمل") return (false,"أمر التصنيع مكتمل بالفعل."); if(producedQty<=0) return (false,"أدخل كمية إنتاج فعلية أكبر من صفر.");
        // Every row is checked before any movement is written, so a shortage leaves the ledger
        // untouched. The small tolerance absorbs rounding, and only the first short material is
        // reported.
        var rows=preview.ToList(); var bad=rows.FirstOrDefault(x=>x.IssuedQuantity>x.AvailableQuantity+0.000001m); if(bad!=null) return (false,$"الرصيد غير كافٍ للخامة: {bad.ItemName}. المتاح {bad.AvailableQuantity:N2} {bad.UnitName}.");
        foreach(var row in rows)
        {
            // Converts to base units, for example 3 units at a factor of 12 is 36.
            decimal qtyBase=row.IssuedQuantity*Math.Max(row.Factor,1m);
            // Each movement carries the order code as its voucher, linking it to this order.
            _store.UpsertItem(MovementFile,new ItemMovementRecord{MovementDate=DateTime.Today,ItemId=row.ItemId,ItemCode=row.ItemCode,ArabicName=row.ItemName,UnitId=row.UnitId,UnitName=row.UnitName,Factor=Math.Max(row.Factor,1m),MovementType="صرف تصنيع",VoucherCode=order.Code,StoreAccountId=order.RawStoreId,StoreAccountName=order.RawStoreName,OutgoingQuantityUnit=row.IssuedQuantity,OutgoingCostUnit=row.UnitCost,OutgoingTotalUnit=row.TotalCost,OutgoingQuantityBase=qtyBase,OutgoingCostBase=row.UnitCost/Math.Max(row.Factor,1m),OutgoingTotalBase=row.TotalCost,AddedDate=DateTime.Now.ToString("yyyy-MM-dd"),AddedTime=DateTime.Now.ToString("HH:mm:ss"),AddedBy=UserSessionService.CurrentUserLogin});
        }
        var materialCost=rows.Sum(x=>x.TotalCost);
        // If the recipe is gone, both fixed and percentage overhead fall to zero.
        var recipe=LoadRecipes().FirstOrDefault(x=>x.Id==order.RecipeId);
        // For example, material 1000, fixed 50, steps 30 and 10% gives overhead 50 + 30 + 100 =
        // 180. The total is then 1180, and with 20 produced the unit cost is 59.
        decimal fixedOverhead=recipe?.FixedOverhead??0,percentOverhead=recipe?.OverheadPercent??0;decimal stepCost=order.Steps.Sum(x=>x.EstimatedCost);decimal overheadCost=fixedOverhead+stepCost+(materialCost*percentOverhead/100m);decimal totalCost=materialCost+overheadCost;decimal unitCost=totalCost/producedQty;
        // The incoming movement carries the full cost into the finished store; the base unit cost
        // is the unit cost divided by the factor.
        decimal factor=Math.Max(order.FinishedUnitFactor,1m); _store.UpsertItem(MovementFile,new ItemMovementRecord{MovementDate=DateTime.Today,ItemId=order.FinishedItemId,ItemCode=order.FinishedItemCode,ArabicName=order.FinishedItemName,UnitId=order.FinishedUnitId,UnitName=order.FinishedUnitName,Factor=factor,MovementType="استلام تصنيع",VoucherCode=order.Code,StoreAccountId=order.FinishedStoreId,StoreAccountName=order.FinishedStoreName,IncomingQuantityUnit=producedQty,IncomingCostUnit=unitCost,IncomingTotalUnit=totalCost,IncomingQuantityBase=producedQty*factor,IncomingCostBase=unitCost/factor,IncomingTotalBase=totalCost,AddedDate=DateTime.Now.ToString("yyyy-MM-dd"),AddedTime=DateTime.Now.ToString("HH:mm:ss"),AddedBy=UserSessionService.CurrentUserLogin});
        // Replaces the planned materials with the quantities actually issued from the preview.
        order.Materials=rows.Select(x=>new ManufacturingOrderMaterialRecord{ItemId=x.ItemId,ItemCode=x.ItemCode,ItemName=x.ItemName,UnitId=x.UnitId,UnitName=x.UnitName,Factor=x.Factor,RequiredQuantity=x.RequiredQuantity,IssuedQuantity=x.IssuedQuantity,UnitCost=x.UnitCost}).ToList();
        // A negative rejected quantity is stored as 0. Every step is marked complete before the
        // order is saved.
        order.ProducedQuantity=producedQty; order.RejectedQuantity=Math.Max(rejectedQty,0); order.MaterialCost=materialCost; order.OverheadCost=overheadCost; order.TotalCost=totalCost; order.UnitCost=unitCost; order.Status="مكتمل"; order.CompletedDate=DateTime.Now.ToString("yyyy-MM-dd"); order.CompletedTime=DateTime.Now.ToString("HH:mm:ss"); order.CompletedBy=UserSessionService.CurrentUserLogin; order.Steps.ForEach(x=>x.IsCompleted=true); SaveOrder(order); return (true,"تم صرف الخامات واستلام المنتج التام وإغلاق أمر التصنيع بنجاح.");
    }
}
