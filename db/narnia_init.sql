-- rows every new account set starts with, run by RegsiterHelper.InitProfileData after it
-- lower-cases the script and puts the numbers of the account set in place of the placeholders
-- fixed rows take ids newrootid+n (newrootid = profile id * 500, n below 500)

insert into ptype (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex)
values (@newrootid+1, @profileid, '00000', '', 0, '全部商品', '全部商品', '', 0, 0, 0, 0);

insert into btype (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex, issys)
values (@newrootid+2, @profileid, '00000', '', 0, '全部单位', '全部单位', '', 0, 1, 1, 0, 0),
 (@newrootid+3, @profileid, '00001', '00000', @newrootid+2, '淘宝客户', '淘宝客户', '001', 1, 0, 0, 1, 1);

insert into stock (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex)
values (@newrootid+4, @profileid, '00000', '', 0, '全部仓库', '全部仓库', '', 0, 1, 1, 0),
 (@newrootid+5, @profileid, '00001', '00000', @newrootid+4, '默认仓库', '默认仓库', '001', 1, 0, 0, 1);

-- the employee root row becomes the administrator (RegsiterHelper.WriteAdminInfo)
insert into employee (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex)
values (@newrootid+6, @profileid, '00000', '', 0, 'admin', 'admin', '', 0, 0, 0, 0);

insert into department (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex)
values (@newrootid+7, @profileid, '00000', '', 0, '全部部门', '全部部门', '', 0, 0, 0, 0);

insert into areatype (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex)
values (@newrootid+8, @profileid, '00000', '', 0, '全部地区', '全部地区', '', 0, 0, 0, 0);

-- system accounts, found by typeid (sysrow=1)
insert into atype (id, profileid, typeid, partypeid, parid, fullname, name, usercode, leveal, sonnum, soncount, rowindex, sysrow)
values (@newrootid+20, @profileid, '00000', '', 0, '全部科目', '全部科目', '', 0, 5, 5, 0, 1),
 (@newrootid+21, @profileid, '00001', '00000', @newrootid+20, '资产', '资产', '1', 1, 8, 8, 1, 1),
 (@newrootid+22, @profileid, '0000100001', '00001', @newrootid+21, '库存商品', '库存商品', '101', 2, 0, 0, 1, 1),
 (@newrootid+23, @profileid, '0000100002', '00001', @newrootid+21, '固定资产', '固定资产', '102', 2, 0, 0, 2, 1),
 (@newrootid+24, @profileid, '0000100003', '00001', @newrootid+21, '现金', '现金', '103', 2, 0, 0, 3, 1),
 (@newrootid+25, @profileid, '0000100004', '00001', @newrootid+21, '银行存款', '银行存款', '104', 2, 1, 1, 4, 1),
 (@newrootid+26, @profileid, '000010000400001', '0000100004', @newrootid+25, '支付宝', '支付宝', '10401', 3, 0, 0, 1, 1),
 (@newrootid+27, @profileid, '0000100005', '00001', @newrootid+21, '应收账款', '应收账款', '105', 2, 0, 0, 5, 1),
 (@newrootid+28, @profileid, '0000100006', '00001', @newrootid+21, '借出商品', '借出商品', '106', 2, 0, 0, 6, 1),
 (@newrootid+29, @profileid, '0000100007', '00001', @newrootid+21, '待摊费用', '待摊费用', '107', 2, 0, 0, 7, 1),
 (@newrootid+30, @profileid, '0000100008', '00001', @newrootid+21, '受托代销商品', '受托代销商品', '108', 2, 0, 0, 8, 1),
 (@newrootid+31, @profileid, '00002', '00000', @newrootid+20, '负债', '负债', '2', 1, 5, 5, 2, 1),
 (@newrootid+32, @profileid, '0000200001', '00002', @newrootid+31, '应付账款', '应付账款', '201', 2, 0, 0, 1, 1),
 (@newrootid+33, @profileid, '0000200002', '00002', @newrootid+31, '借入商品', '借入商品', '202', 2, 0, 0, 2, 1),
 (@newrootid+34, @profileid, '0000200003', '00002', @newrootid+31, '代销商品款', '代销商品款', '203', 2, 0, 0, 3, 1),
 (@newrootid+35, @profileid, '0000200004', '00002', @newrootid+31, '应交税金', '应交税金', '204', 2, 0, 0, 4, 1),
 (@newrootid+36, @profileid, '0000200005', '00002', @newrootid+31, '预收账款', '预收账款', '205', 2, 0, 0, 5, 1),
 (@newrootid+37, @profileid, '00003', '00000', @newrootid+20, '收入', '收入', '3', 1, 3, 3, 3, 1),
 (@newrootid+38, @profileid, '0000300001', '00003', @newrootid+37, '销售收入', '销售收入', '301', 2, 0, 0, 1, 1),
 (@newrootid+39, @profileid, '0000300002', '00003', @newrootid+37, '其他业务收入', '其他业务收入', '302', 2, 6, 6, 2, 1),
 (@newrootid+40, @profileid, '000030000200001', '0000300002', @newrootid+39, '商品报溢收入', '商品报溢收入', '30201', 3, 0, 0, 1, 1),
 (@newrootid+41, @profileid, '000030000200002', '0000300002', @newrootid+39, '成本调价收入', '成本调价收入', '30202', 3, 0, 0, 2, 1),
 (@newrootid+42, @profileid, '000030000200003', '0000300002', @newrootid+39, '商品调价收入', '商品调价收入', '30203', 3, 0, 0, 3, 1),
 (@newrootid+43, @profileid, '000030000200004', '0000300002', @newrootid+39, '进货退货差价', '进货退货差价', '30204', 3, 0, 0, 4, 1),
 (@newrootid+44, @profileid, '000030000200005', '0000300002', @newrootid+39, '变价调拨收入', '变价调拨收入', '30205', 3, 0, 0, 5, 1),
 (@newrootid+45, @profileid, '000030000200006', '0000300002', @newrootid+39, '组装拆分收入', '组装拆分收入', '30206', 3, 0, 0, 6, 1),
 (@newrootid+46, @profileid, '0000300003', '00003', @newrootid+37, '其他收入', '其他收入', '303', 2, 1, 4, 3, 1),
 (@newrootid+47, @profileid, '000030000300004', '0000300003', @newrootid+46, '运费收入', '运费收入', '30304', 3, 0, 0, 1, 1),
 (@newrootid+48, @profileid, '00004', '00000', @newrootid+20, '费用', '费用', '4', 1, 3, 3, 4, 1),
 (@newrootid+49, @profileid, '0000400001', '00004', @newrootid+48, '销售成本', '销售成本', '401', 2, 0, 0, 1, 1),
 (@newrootid+50, @profileid, '0000400002', '00004', @newrootid+48, '其他业务支出', '其他业务支出', '402', 2, 1, 1, 2, 1),
 (@newrootid+51, @profileid, '000040000200001', '0000400002', @newrootid+50, '商品报损', '商品报损', '40201', 3, 0, 0, 1, 1),
 (@newrootid+52, @profileid, '0000400003', '00004', @newrootid+48, '经营费用', '经营费用', '403', 2, 4, 5, 3, 1),
 (@newrootid+53, @profileid, '000040000300002', '0000400003', @newrootid+52, '折旧费用', '折旧费用', '40302', 3, 0, 0, 1, 1),
 (@newrootid+54, @profileid, '000040000300003', '0000400003', @newrootid+52, '销售优惠', '销售优惠', '40303', 3, 0, 0, 2, 1),
 (@newrootid+55, @profileid, '000040000300004', '0000400003', @newrootid+52, '运费', '运费', '40304', 3, 0, 0, 3, 1),
 (@newrootid+56, @profileid, '000040000300005', '0000400003', @newrootid+52, '收款优惠', '收款优惠', '40305', 3, 0, 0, 4, 1),
 (@newrootid+57, @profileid, '00005', '00000', @newrootid+20, '所有者权益', '所有者权益', '5', 1, 2, 2, 5, 1),
 (@newrootid+58, @profileid, '0000500001', '00005', @newrootid+57, '实收资本', '实收资本', '501', 2, 0, 0, 1, 1),
 (@newrootid+59, @profileid, '0000500002', '00005', @newrootid+57, '本年利润', '本年利润', '502', 2, 0, 0, 2, 1);

-- bill types and their number heads (BillUtils.GetAutoVchNumber)
insert into vchtype (profileid, vchtype, typeid, parid, leveal, sonnum, name, fullname, numberhead)
values (@profileid, 34, '00034', 0, 1, 0, '进货', '进货', 'jh'),
 (@profileid, 6, '00006', 0, 1, 0, '进货退货', '进货退货', 'jt'),
 (@profileid, 143, '00143', 0, 1, 0, '进货换货', '进货换货', 'jhh'),
 (@profileid, 11, '00011', 0, 1, 0, '销售', '销售', 'xs'),
 (@profileid, 45, '00045', 0, 1, 0, '销售退货', '销售退货', 'xt'),
 (@profileid, 142, '00142', 0, 1, 0, '销售换货', '销售换货', 'xhh'),
 (@profileid, 9, '00009', 0, 1, 0, '报损', '报损', 'bs'),
 (@profileid, 14, '00014', 0, 1, 0, '报溢', '报溢', 'by'),
 (@profileid, 16, '00016', 0, 1, 0, '生产组装', '生产组装', 'zz'),
 (@profileid, 4, '00004', 0, 1, 0, '收款', '收款', 'sk'),
 (@profileid, 66, '00066', 0, 1, 0, '付款', '付款', 'fk'),
 (@profileid, 57, '00057', 0, 1, 0, '调价', '调价', 'tj'),
 (@profileid, 21, '00021', 0, 1, 0, '调拨', '调拨', 'db'),
 (@profileid, 27, '00027', 0, 1, 0, '受托收货', '受托收货', 'stsh'),
 (@profileid, 31, '00031', 0, 1, 0, '受托退货', '受托退货', 'stth'),
 (@profileid, 28, '00028', 0, 1, 0, '受托结算', '受托结算', 'stjs'),
 (@profileid, 51, '00051', 0, 1, 0, '受托调价', '受托调价', 'sttj'),
 (@profileid, 25, '00025', 0, 1, 0, '委托发货', '委托发货', 'wtfh'),
 (@profileid, 30, '00030', 0, 1, 0, '委托退货', '委托退货', 'wtth'),
 (@profileid, 26, '00026', 0, 1, 0, '委托结算', '委托结算', 'wtjs'),
 (@profileid, 50, '00050', 0, 1, 0, '委托调价', '委托调价', 'wttj'),
 (@profileid, 115, '00115', 0, 1, 0, '应收减少', '应收减少', 'ysjs'),
 (@profileid, 116, '00116', 0, 1, 0, '应收增加', '应收增加', 'yszj'),
 (@profileid, 128, '00128', 0, 1, 0, '应付增加', '应付增加', 'yfzj'),
 (@profileid, 129, '00129', 0, 1, 0, '应付减少', '应付减少', 'yfjs'),
 (@profileid, 131, '00131', 0, 1, 0, '资金增加', '资金增加', 'zjzj'),
 (@profileid, 130, '00130', 0, 1, 0, '资金减少', '资金减少', 'zjjs'),
 (@profileid, 36, '00036', 0, 1, 0, '一般费用', '一般费用', 'ybfy'),
 (@profileid, 35, '00035', 0, 1, 0, '现金费用', '现金费用', 'xjfy'),
 (@profileid, 93, '00093', 0, 1, 0, '其它收入', '其它收入', 'qtsr'),
 (@profileid, 77, '00077', 0, 1, 0, '内部转款', '内部转款', 'nbzk'),
 (@profileid, 84, '00084', 0, 1, 0, '购置固资', '购置固资', 'gzgz'),
 (@profileid, 85, '00085', 0, 1, 0, '变卖固资', '变卖固资', 'bmgz'),
 (@profileid, 78, '00078', 0, 1, 0, '资产折旧', '资产折旧', 'zczj'),
 (@profileid, 5, '00005', 0, 1, 0, '待摊费用', '待摊费用', 'dtfy'),
 (@profileid, 10, '00010', 0, 1, 0, '待摊摊销', '待摊摊销', 'dttx'),
 (@profileid, 7, '00007', 0, 1, 0, '进货订单', '进货订单', 'jhdd'),
 (@profileid, 8, '00008', 0, 1, 0, '销售订单', '销售订单', 'xsdd'),
 (@profileid, 144, '00144', 0, 1, 0, '网店订单', '网店订单', 'wddd');

-- the three product property slots (ptype_prop ids 1 to 3)
insert into ptype_prop (id, profileid, title, enabled, taobao_shared)
values (1, @profileid, '未定义', 0, 0), (2, @profileid, '未定义', 0, 0), (3, @profileid, '未定义', 0, 0);

insert into sysdata (subname, subvalue, subcomment, profileid)
values ('period', '1', '本月期间', @profileid),
 ('period_startdate', cast(curdate() as char), '本月开始日期', @profileid),
 ('period_enddate', cast(curdate() as char), '本月结束日期', @profileid),
 ('iniover', '0', '期初建账完成', @profileid);
