/*
 * Init-only node for an account tree; each item owns an observable Children list of its own type,
 * so levels can nest to any depth.
 */
using System.Collections.ObjectModel; namespace Peltalix.Desktop.Models;
/// <summary>
/// StatusText maps DeleteState 1 and 2 to their own labels, and gives every other value, including
/// the default 0, the third label.
/// </summary>
public sealed class AccountTreeItem{public string Id{get;init;}=string.Empty;public string AccountCode{get;init;}=string.Empty;public string ArabicName{get;init;}=string.Empty;public string EnglishName{get;init;}=string.Empty;public string AccountType{get;init;}="رئيسي";public int DeleteState{get;init;}public ObservableCollection<AccountTreeItem> Children{get;init;}=[];public bool IsMain=>AccountType=="رئيسي";public string StatusText=>DeleteState switch{1=>"أساسي",2=>"عليه حركة",_=>"قابل للحذف"};}
