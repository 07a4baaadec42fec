create table SMTPLog (
	messagetime datetime not null,
	messageid varchar(150) not null,
	fromaddr varchar(200) null,
	toaddr varchar(200) null,
	subject varchar(200) null,
	approxsizebytes int null,
	incomingserverip varchar(15) null,
	arrivaltime datetime null,
	headers text null,
	primary key (messageid, messagetime)
);
create table deliverydetails (
	messageid varchar(150) not null,
	messagetime datetime not null,
	recipient varchar(50) null,
	deliverystatus varchar(50) null,
	deliverynotes varchar(500) null,
	outgoingserverip varchar(15) null,
	foreign key (messageid, messagetime) references SMTPLog (messageid, messagetime)
);
